// Stand-in for the fiscal library's DANFE renderer (PDF export): a small hand-written PDF 1.4 page
// with the note's key and a few lines of its data, in place of the real DANFE layout.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ACBrLib.NFe
{
    internal static class DanfePdf
    {
        /// <summary>Writes the DANFE of the note (NFe or nfeProc) to the file.</summary>
        public static void Gravar(XDocument nota, string arquivo)
        {
            var ns = NFeXml.Ns;
            var nfe = NFeXml.NFe(nota);
            var emit = nfe.Descendants(ns + "emit").FirstOrDefault();
            var dest = nfe.Descendants(ns + "dest").FirstOrDefault();
            string mod = NFeXml.Texto(nfe, "mod");
            string nProt = NFeXml.Texto(nota, "nProt");

            // No barcode of the access key and, for model 65, no QR code is drawn here; the real
            // DANFE and DANFE NFC-e of the fiscal library print them.
            var linhas = new List<string>
            {
                mod == "65" ? "DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletronica" : "DANFE - Documento Auxiliar da Nota Fiscal Eletronica",
                "Chave de acesso: " + NFeXml.Chave(nota),
                "Emitente: " + NFeXml.Texto(emit, "xNome") + "  CNPJ " + NFeXml.Texto(emit, "CNPJ"),
                "Numero " + NFeXml.Texto(nfe, "nNF") + "  Serie " + NFeXml.Texto(nfe, "serie") + "  Emissao " + NFeXml.Texto(nfe, "dhEmi"),
                "Destinatario: " + (dest == null ? "nao identificado" : NFeXml.Texto(dest, "xNome") + " " + NFeXml.Texto(dest, "CNPJ") + NFeXml.Texto(dest, "CPF")),
                ""
            };
            // At most 30 items are listed, all on the one page; the real DANFE lists every item
            // and continues on further pages.
            foreach (var det in nfe.Descendants(ns + "det").Take(30))
                linhas.Add((string)det.Attribute("nItem") + "  " + NFeXml.Texto(det, "xProd") + "  " + NFeXml.Texto(det, "qCom") + " x "
                    + NFeXml.Texto(det, "vUnCom") + " = " + NFeXml.Texto(det, "vProd"));
            linhas.Add("");
            linhas.Add("Valor total da nota: " + NFeXml.Texto(nfe, "vNF"));
            linhas.Add(nProt != "" ? "Protocolo de autorizacao: " + nProt + " " + NFeXml.Texto(nota, "dhRecbto") : "Sem protocolo de autorizacao");

            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllBytes(arquivo, Pdf(linhas));
        }

        /// <summary>A one-page PDF (A4, Helvetica 9) with the lines; the xref table holds the byte offsets.</summary>
        private static byte[] Pdf(List<string> linhas)
        {
            var texto = new StringBuilder("BT /F1 9 Tf 11 TL 40 800 Td\n");
            foreach (var linha in linhas) texto.Append('(').Append(Escapar(linha)).Append(") Tj T*\n");
            texto.Append("ET");

            var objetos = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + texto.Length + " >>\nstream\n" + texto + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posicoes = new List<int>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objetos.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var p in posicoes) pdf.Append(p.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objetos.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>ASCII only (accents dropped), with the PDF string escapes.</summary>
        private static string Escapar(string texto)
        {
            // Accents are stripped and any other non-ASCII character is dropped, so names can
            // print changed; the real DANFE prints the text as written.
            var semAcento = new string(texto.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && c < 128).ToArray());
            return semAcento.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
