namespace fenlevex
{
    /// <summary>
    /// Środowiska KSeF: Testowe (T), Demo (D) i Produkcyjne (P).
    /// </summary>
    public enum KsefEnvironment
    {
        Test,
        Demo,
        Production
    }
}
