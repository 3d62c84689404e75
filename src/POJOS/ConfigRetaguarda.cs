namespace POJOS
{
    /// <summary>Back-office settings and state of the session, filled at login.</summary>
    public static class ConfigRetaguarda
    {
        public static int IdUsuario { get; set; }
        public static string UltimocStat { get; set; }
        public static string caminhoLogoEmpresa { get; set; }
    }
}
