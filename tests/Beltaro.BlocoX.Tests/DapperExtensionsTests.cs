/*
 * Checks that DapperExtensions.Query fills properties named like the columns, trims the spaces
 * around text and keeps a NULL column as null instead of an empty string.
 */
using System.Data.SqlClient;
using System.Linq;
using Beltaro.Inventory.Core.Domain;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    [Collection("Banco")]
    public class DapperExtensionsTests
    {
        public class Linha
        {
            public string CODIGO_FILIAL { get; set; }
            public string MSG_RET_SEFAZ { get; set; }
        }

        [Fact]
        public void Query_TiraOsEspacosEMantemOsNulos()
        {
            using (SqlConnection c = Banco.Abrir())
            {
                Linha linha = DapperExtensions.Query<Linha>(c, "SELECT '  000001  ' AS CODIGO_FILIAL, CAST(NULL AS VARCHAR(10)) AS MSG_RET_SEFAZ").Single();

                Assert.Equal("000001", linha.CODIGO_FILIAL);
                Assert.Null(linha.MSG_RET_SEFAZ);
            }
        }
    }
}
