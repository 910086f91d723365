using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;

namespace Beltaro.Inventory.Core.Domain
{
    /// <summary>
    /// Classe resnponsável pelo Load dos Dados no Select.
    /// </summary>
    public static class DapperExtensions
    {
        /// <summary>
        /// Select que remove os espaços das propriedades string e mantém os Nulos
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cnn"></param>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        /// <param name="transaction"></param>
        /// <param name="buffered"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public static IEnumerable<T> Query<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            // The results are always materialised into a list, so buffered=false still loads every
            // row before trimming.
            var result = SqlMapper.Query<T>(cnn, sql, param, transaction, buffered, commandTimeout, commandType);
            // Trimming needs the full list because each string property is rewritten on every row.
            var trimmedResult = TrimStrings(result.ToList());
            return trimmedResult;
        }

        /// <summary>
        /// Remove os espaços das propriedades string de cada objeto, mantendo os Nulls.
        /// É utilizada como parte do Load da Tabela, antes de elavar ao segundo Objeto.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objects"></param>
        /// <returns></returns>
        private static IEnumerable<T> TrimStrings<T>(IList<T> objects)
        {
            // gets the public readable and writable String properties of the type.
            var stringProperties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).
                Where(x => x.PropertyType == typeof(string) && x.CanRead && x.CanWrite);

            // for each property
            foreach (var property in stringProperties)
            {
                // Objects are changed in place, so the returned sequence is the same list instance
                // that was trimmed.
                foreach (var obj in objects)
                {
                    // get the property
                    var value = (string)property.GetValue(obj);
                    //check for null and trim or remove the property's white space
                    var trimmedValue = value.SafeTrim();
                    // set the property value
                    property.SetValue(obj, trimmedValue);
                }
            }
            // For anonymous or dynamic rows T has no writable string properties, so nothing is
            // trimmed and the rows are returned unchanged.
            return objects;
        }

        /// <summary>
        /// Remove os espaços da string, ou retorna Null se ela for nula
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private static string SafeTrim(this string source)
        {
            // Null is kept as null rather than turned into an empty string, so database NULLs can
            // still be told apart from blank text.
            if (source == null)
            {
                return null;
            }
            return source.Trim();
        }
    }
}
