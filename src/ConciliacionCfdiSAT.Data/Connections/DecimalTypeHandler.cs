using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Connections;

// SQLite keeps a NUMERIC value as INTEGER or REAL row by row; Dapper reads every row with the first row's type, so a
// query whose amounts mix 1060 and 10.6 fails. Amounts are therefore read into decimal whatever their storage type.
internal sealed class DecimalTypeHandler : SqlMapper.TypeHandler<decimal>
{
    /// <summary>
    /// Registered when the assembly's module initializes, so no startup call is needed before
    /// queries map decimals.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => SqlMapper.AddTypeHandler(new DecimalTypeHandler());

    /// <summary>
    /// InvariantCulture keeps a text value such as "10.6" parsing the same on any machine culture.
    /// </summary>
    public override decimal Parse(object value) => Convert.ToDecimal(value, CultureInfo.InvariantCulture);

    public override void SetValue(IDbDataParameter parameter, decimal value) => parameter.Value = value;
}
