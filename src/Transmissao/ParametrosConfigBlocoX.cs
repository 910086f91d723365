using Beltaro.BlocoX.Transmissao.BeltaroPOS.Interfaces;

namespace Beltaro.BlocoX.Transmissao.BeltaroPOS
{
    /// <summary>
    /// Parâmetros de uma transmissão: o arquivo e a filial e a conexão de quem o envia.
    /// </summary>
    public class ParametrosConfigBlocoX
    {
        public IBlocoX BlocoX { get; set; }
        public string CodigoFilial { get; set; }
        public string ConnectionString { get; set; }
    }
}
