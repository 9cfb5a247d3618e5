/*
 * Declares two small enums: GuideBlockKind with eight values and FundKind with four.
 */
namespace YggdrasilExchange
{
    internal enum GuideBlockKind { H, P, Quote, Steps, Tip, Warn, Example, Table }
    internal enum FundKind { Normal, Contrarian, Momentum, Pump }
}
