// Stand-in for the SEFAZ Bloco X reception web service: HTTP on 127.0.0.1:8090. It takes the file's XML as posted and
// answers <Resposta><Recibo/><SituacaoProcessamentoCodigo/><Mensagem/></Resposta>: 2 with a new receipt for a
// well-formed ReducaoZ or Estoque file with its required fields, 9 for a file that is not, 0 for a file it accepted
// before. What it accepted is kept in memory.
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Beltaro.BlocoX.Stubs
{
    class Sefaz
    {
        private const string NaoGerado = "Não gerado";
        private static readonly string[] Comuns = { "Mensagem/Estabelecimento/Ie", "Mensagem/Estabelecimento/Cnpj", "Mensagem/PafEcf/NumeroCredenciamento", "Mensagem/PafEcf/Versao" };
        private static readonly string[] CamposReducaoZ = { "Mensagem/Ecf/NumeroFabricacao", "Mensagem/Ecf/DadosReducaoZ/DataReferencia", "Mensagem/Ecf/DadosReducaoZ/CRZ", "Mensagem/Ecf/DadosReducaoZ/CRO", "Mensagem/Ecf/DadosReducaoZ/VendaBrutaDiaria", "Mensagem/Ecf/DadosReducaoZ/GT" };
        private static readonly string[] CamposEstoque = { "Mensagem/DadosEstoque/DataReferenciaInicial", "Mensagem/DadosEstoque/DataReferenciaFinal", "Mensagem/DadosEstoque/Produtos/Produto" };
        private static readonly string[] CamposProduto = { "Codigo", "Descricao", "Quantidade", "Unidade" };

        /// <summary>
        /// Accepted files are remembered only while this process runs, so after a restart the same
        /// file is accepted again with a new receipt.
        /// </summary>
        private readonly HashSet<string> aceitos = new HashSet<string>();
        private int recibos;

        public void Atender(int porta)
        {
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
            Console.WriteLine("SEFAZ stand-in on 127.0.0.1:" + porta);
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                string xml = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                (string recibo, int codigo, string mensagem) = Receber(xml);
                byte[] corpo = Encoding.UTF8.GetBytes(new XElement("Resposta", new XElement("Recibo", recibo), new XElement("SituacaoProcessamentoCodigo", codigo), new XElement("Mensagem", mensagem)).ToString());
                contexto.Response.ContentType = "application/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo);
                contexto.Response.Close();
            }
        }

        private (string, int, string) Receber(string xml)
        {
            XElement raiz;
            try
            {
                raiz = XDocument.Parse(xml).Root;
            }
            catch (XmlException ex)
            {
                return (NaoGerado, 9, "Erro: o XML não está bem formado: " + ex.Message);
            }
            bool reducaoZ = raiz.Name == "ReducaoZ";
            if (!reducaoZ && raiz.Name != "Estoque")
            {
                return (NaoGerado, 9, "Erro: arquivo " + raiz.Name + " desconhecido.");
            }
            string falta = Comuns.Concat(reducaoZ ? CamposReducaoZ : CamposEstoque).FirstOrDefault(c => string.IsNullOrWhiteSpace(raiz.XPathSelectElement(c)?.Value))
                ?? raiz.XPathSelectElements("Mensagem/DadosEstoque/Produtos/Produto").SelectMany(p => CamposProduto.Where(c => string.IsNullOrWhiteSpace((string)p.Element(c)))).Select(c => "Produto/" + c).FirstOrDefault();
            if (falta != null)
            {
                return (NaoGerado, 9, "Erro: o campo " + falta + " não foi informado.");
            }
            string chave = string.Join("|", new[] { raiz.Name.LocalName, "Mensagem/Estabelecimento/Cnpj", "Mensagem/Ecf/NumeroFabricacao", "Mensagem/Ecf/DadosReducaoZ/DataReferencia", "Mensagem/DadosEstoque/DataReferenciaInicial", "Mensagem/DadosEstoque/DataReferenciaFinal" }.Select(c => raiz.XPathSelectElement(c)?.Value ?? c));
            lock (aceitos)
            {
                if (!aceitos.Add(chave))
                {
                    return (NaoGerado, 0, "Já existe " + (reducaoZ ? "Redução Z" : "Estoque") + " com estas informações com situação aguardando ou sucesso");
                }
            }
            return (DateTime.Now.ToString("yyyyMMdd") + Interlocked.Increment(ref recibos).ToString("D8"), 2, "Arquivo recebido e processado com sucesso.");
        }
    }
}
