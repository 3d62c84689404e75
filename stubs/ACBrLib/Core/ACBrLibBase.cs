// Stand-in for the fiscal library: the configuration store that every library class shares.
// Values are kept by session and key; ConfigGravar writes them to the INI file (the one named
// in the constructor, or ACBrLib.ini beside the executable), and a new instance reads it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ACBrLib.Core
{
    public abstract class ACBrLibBase : IDisposable
    {
        private string arqConfig;
        private ACBrIniFile config;
        private readonly HashSet<string> alterados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected ACBrLibBase(string eArqConfig, string eChaveCrypt)
        {
            arqConfig = eArqConfig;
            config = ACBrIniFile.Load(ArquivoConfig(eArqConfig));
        }

        /// <summary>Folder of the executable: where the stand-in keeps its files.</summary>
        public static string PastaExecutavel => Application.StartupPath;

        private string ArquivoConfig(string eArqConfig) =>
            string.IsNullOrEmpty(eArqConfig) ? (string.IsNullOrEmpty(arqConfig) ? Path.Combine(PastaExecutavel, "ACBrLib.ini") : arqConfig) : eArqConfig;

        public void ConfigLer(string eArqConfig = "") => config = ACBrIniFile.Load(ArquivoConfig(eArqConfig));

        /// <summary>Writes the values set on this instance into the file, keeping what others wrote.</summary>
        public void ConfigGravar(string eArqConfig = "")
        {
            var arquivo = ArquivoConfig(eArqConfig);
            var gravado = ACBrIniFile.Load(arquivo);
            foreach (var chave in alterados)
            {
                var partes = chave.Split('|');
                gravado[partes[0]][partes[1]] = config[partes[0]][partes[1]];
            }
            gravado.Save(arquivo);
            config = gravado;
            alterados.Clear();
        }

        public void ConfigGravarValor(ACBrSessao eSessao, string eChave, object value)
        {
            string texto = value is bool b ? (b ? "1" : "0") : value is Enum e ? Convert.ToInt32(e).ToString() : Convert.ToString(value);
            config[eSessao.ToString()][eChave] = texto ?? "";
            alterados.Add(eSessao + "|" + eChave);
        }

        public T ConfigLerValor<T>(ACBrSessao eSessao, string eChave) =>
            (T)Convert.ChangeType(config[eSessao.ToString()][eChave], typeof(T));

        /// <summary>A value of the configuration as text ("" when not set).</summary>
        protected string Config(ACBrSessao eSessao, string eChave) => config[eSessao.ToString()][eChave];

        public virtual void Dispose() { }
    }
}
