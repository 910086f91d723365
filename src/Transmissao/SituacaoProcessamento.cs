namespace Beltaro.BlocoX.Transmissao.BeltaroPOS.DTOs
{
    /// <summary>
    /// Código da situação de processamento devolvido pelo WebService do Bloco X (SituacaoProcessamentoCodigo).
    /// </summary>
    public enum SituacaoProcessamento
    {
        Aguardando = 0,
        EmProcessamento = 1,
        ProcessadoComSucesso = 2,
        ProcessadoComErro = 9
    }
}
