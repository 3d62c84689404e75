namespace POJOS
{
    /// <summary>Point-of-sale settings and state of the session, filled at login.</summary>
    public static class ConfigFrenteCaixa
    {
        public static int IdOperador { get; set; }
        public static int IdTerminal { get; set; }
        public static int StatusSefazRetorno { get; set; }
        public static string TpEmis { get; set; }
    }
}
