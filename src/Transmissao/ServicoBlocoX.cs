using System;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Beltaro.BlocoX.Transmissao.BeltaroPOS.DTOs;
using Beltaro.BlocoX.Transmissao.BeltaroPOS.Interfaces;

namespace Beltaro.BlocoX.Transmissao.BeltaroPOS
{
    /// <summary>
    /// Transmite um arquivo do Bloco X ao WebService de recepção da SEFAZ, no endereço da variável de ambiente BLOCOX_URL.
    /// </summary>
    public class ServicoBlocoX
    {
        public ServicoBlocoX(ParametrosConfigBlocoX parametros)
        {
            Parametros = parametros;
        }

        private ParametrosConfigBlocoX Parametros { get; set; }

        /// <summary>
        /// Envia o XML (UTF-8) e preenche o Recibo, o Status e a Mensagem do arquivo com a resposta.
        /// Lança exceção quando não consegue enviar ou ler a resposta.
        /// </summary>
        public void TransmitirArquivo()
        {
            IBlocoX arquivo = Parametros.BlocoX;
            try
            {
                string url = Environment.GetEnvironmentVariable("BLOCOX_URL");
                if (String.IsNullOrEmpty(url))
                {
                    throw new InvalidOperationException("A variável de ambiente BLOCOX_URL não está definida.");
                }
                if (arquivo.ValidarXml)
                {
                    XDocument.Parse(arquivo.Xml);
                }

                using (HttpClient cliente = new HttpClient())
                using (StringContent conteudo = new StringContent(arquivo.Xml, Encoding.UTF8, "application/xml"))
                {
                    HttpResponseMessage resposta = cliente.PostAsync(url, conteudo).GetAwaiter().GetResult();
                    resposta.EnsureSuccessStatusCode();
                    XElement retorno = XDocument.Parse(resposta.Content.ReadAsStringAsync().GetAwaiter().GetResult()).Root;

                    arquivo.XmlEnvio = arquivo.Xml;
                    arquivo.Recibo = (string)retorno.Element("Recibo") ?? "";
                    arquivo.Status = (SituacaoProcessamento)(int)retorno.Element("SituacaoProcessamentoCodigo");
                    arquivo.Mensagem = (string)retorno.Element("Mensagem") ?? "";
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Falha ao transmitir o arquivo ao Bloco X.", ex);
            }
        }
    }
}
