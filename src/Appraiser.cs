using System;
using UnityEngine;

namespace YggdrasilExchange
{
    // Оценка предметов для продажи, ломбарда и изъятия.
    internal static class Appraiser
    {
        /// <summary>
        /// Value of one piece: the trader's value where the item has one, otherwise half a coin
        /// per unit of weight (at least 0.1), times its quality. Every item of a group shares it.
        /// </summary>
        internal static double UnitValue(ItemDrop.ItemData item)
        {
            var s = item?.m_shared;
            if (s == null) return 0;
            double v = s.m_value > 0 ? s.m_value : Math.Max(0.1, s.m_weight * 0.5);
            return v * Math.Max(1, item.m_quality);
        }

        /// Скупка: 35% стоимости без навыка, 60% на сотом уровне
        internal static double SellRate(float skill) => 0.35 + 0.25 * Mathf.Clamp01(skill / 100f);

        /// Ломбард: 30% → 50%, всегда меньше скупки
        internal static double PawnRate(float skill) => 0.30 + 0.20 * Mathf.Clamp01(skill / 100f);
    }
}
