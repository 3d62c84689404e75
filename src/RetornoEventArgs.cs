using System;

namespace ACBrConfig
{
    /// <summary>Outcome of a fiscal-library call, passed to OnRetornoReceived.</summary>
    public class RetornoEventArgs : EventArgs
    {
        public bool Sucesso { get; set; }
        public string Retorno { get; set; }
    }
}
