namespace ArcEngine.ContestProcessing
{
    /// <summary>
    /// Entry of the per-run country dictionary N1mmCallHist keeps; the run stores no values in it.
    /// </summary>
    public struct CaCtyStruct
    {
    }
}
