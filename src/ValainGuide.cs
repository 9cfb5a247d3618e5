namespace YggdrasilExchange
{
    /// <summary>
    /// Members take values from their position; reordering changes their numbers.
    /// </summary>
    internal enum GB { H, P, Quote, Steps, Tip, Warn, Example, Table }
    internal enum FundKind { Normal, Contrarian, Momentum, Pump }
}
