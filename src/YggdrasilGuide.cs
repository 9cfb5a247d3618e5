using System.Collections.Generic;

namespace YggdrasilExchange;

// Блок главы справочника: текст, список или таблица.
internal sealed class GuideBlock
{
    /// <summary>
    /// Kind tells which of Text, Items or Rows the block uses.
    /// </summary>
    public GuideBlockKind Kind;
    public string Text;
    public string[] Items;
    public (string, string)[] Rows;
}

// Глава справочника.
internal sealed class GuideChapter
{
    public string Title;
    public string Icon;
    public readonly List<GuideBlock> Blocks = new List<GuideBlock>();
}
