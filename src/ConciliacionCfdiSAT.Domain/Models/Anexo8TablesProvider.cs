/*
 * Supplies a fixed catalogue of rate tables as in-memory data, with no file, database or network
 * access. GetAvailableTables returns the identifiers and descriptions a caller can offer for
 * selection, and GetTable turns one of those identifiers into rows of four decimal values each.
 * The two methods are linked only by the identifier strings, so an id added to one has to be added
 * to the other by hand. Nothing is cached or kept between calls: each call builds and returns a
 * fresh list.
 */
using System.Collections.Generic;

namespace ConciliacionCfdiSAT.Domain.Models
{
    /// <summary>
    /// Static and without fields, so it needs no construction or setup order. Concurrent calls
    /// cannot interfere with each other, because every list and row is created inside the call that
    /// returns it.
    /// </summary>
    public static class Anexo8TablesProvider
    {
        /// <summary>
        /// Returns 31 definitions, TBL_ANEXO8_1 through TBL_ANEXO8_31, each pairing an id with a
        /// Spanish description that ends in an ellipsis. The ids are unique within the list, and
        /// every one of them has an explicit arm in GetTable, so passing any listed id there never
        /// reaches its fallback. The descriptions are display text only: GetTable never reads them.
        /// The result is typed as a read-only collection, but the object behind it is a new List on
        /// each call, so a caller that casts and changes it affects only its own copy.
        /// </summary>
        public static IReadOnlyCollection<IsrTableDef> GetAvailableTables()
        {
            // The list is built in ascending numeric order of the id suffix. That order holds only
            // as built: the number is part of a string, so sorting the ids as text would put
            // TBL_ANEXO8_10 before TBL_ANEXO8_2.
            return new List<IsrTableDef>
            {
                new("TBL_ANEXO8_1", "I. Tarifa para el cálculo de los pagos provisionales que se deban efectuar durante 2026, tratándose de la enajenación de inmuebles..."),
                new("TBL_ANEXO8_2", "I. Tarifa aplicable en función de la cantidad de trabajo realizado y no de días laborados, correspondiente a 2026..."),
                new("TBL_ANEXO8_3", "II. Tarifa aplicable cuando hagan pagos que correspondan a un periodo de 7 días, correspondiente a 2026..."),
                new("TBL_ANEXO8_4", "III. Tarifa aplicable cuando hagan pagos que correspondan a un periodo de 10 días, correspondiente a 2026..."),
                new("TBL_ANEXO8_5", "IV. Tarifa aplicable cuando hagan pagos que correspondan a un periodo de 15 días, correspondiente a 2026..."),
                new("TBL_ANEXO8_6", "V. Tarifa aplicable durante 2026 para el cálculo de los pagos provisionales mensuales a que se refieren los artículos 96..."),
                new("TBL_ANEXO8_7", "VI. Tarifa del mes de enero de 2026, para efectuar los pagos provisionales mensuales a que se refiere el artículo 106..."),
                new("TBL_ANEXO8_8", "Tarifa del mes de febrero de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_9", "Tarifa del mes de marzo de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_10", "Tarifa del mes de abril de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_11", "Tarifa del mes de mayo de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_12", "Tarifa del mes de junio de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_13", "Tarifa del mes de julio de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_14", "Tarifa del mes de agosto de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_15", "Tarifa del mes de septiembre de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_16", "Tarifa del mes de octubre de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_17", "Tarifa del mes de noviembre de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_18", "Tarifa del mes de diciembre de 2026, para efectuar los pagos provisionales mensuales..."),
                new("TBL_ANEXO8_19", "Tarifa aplicable para el cálculo de los pagos provisionales mensuales a que se refiere el artículo 116 (Arrendamiento)..."),
                new("TBL_ANEXO8_20", "Tarifa aplicable para el cálculo de los pagos provisionales trimestrales a que se refiere el artículo 116 (Arrendamiento)..."),
                new("TBL_ANEXO8_21", "Tarifa opcional para el cálculo del pago provisional (Art 74), primer semestre de 2026 (AGAPES)..."),
                new("TBL_ANEXO8_22", "Tarifa opcional para el cálculo del pago provisional (Art 74), segundo semestre de 2026 (AGAPES)..."),
                new("TBL_ANEXO8_23", "VII. Tarifa para el cálculo de pagos bimestrales definitivos de 2026, por parte de los contribuyentes del RIF..."),
                new("TBL_ANEXO8_24", "VIII. Tarifa a los pagos provisionales del bimestre enero-febrero de 2026, para RIF con coeficiente de utilidad..."),
                new("TBL_ANEXO8_25", "Tarifa a los pagos provisionales del bimestre marzo-abril de 2026, para RIF con coeficiente de utilidad..."),
                new("TBL_ANEXO8_26", "Tarifa a los pagos provisionales del bimestre mayo-junio de 2026, para RIF con coeficiente de utilidad..."),
                new("TBL_ANEXO8_27", "Tarifa a los pagos provisionales del bimestre julio-agosto de 2026, para RIF con coeficiente de utilidad..."),
                new("TBL_ANEXO8_28", "Tarifa a los pagos provisionales del bimestre septiembre-octubre de 2026, para RIF con coeficiente de utilidad..."),
                new("TBL_ANEXO8_29", "Tarifa a los pagos provisionales del bimestre noviembre-diciembre de 2026, para RIF con coeficiente de utilidad..."),
                new("TBL_ANEXO8_30", "I. Tarifa para el cálculo del impuesto correspondiente al ejercicio de 2025 anual (Art 152)..."),
                new("TBL_ANEXO8_31", "II. Tarifa para el cálculo del impuesto correspondiente al ejercicio de 2026 anual (Art 152)...")
            };
        }

        /// <summary>
        /// Looks up the rows for one id by exact, case-sensitive string match. Every table has
        /// eleven rows, and the first two values form consecutive ranges. The first range starts at
        /// 0.01. Each later lower bound is one cent above the previous upper bound, as with 844.59
        /// then 844.60 in TBL_ANEXO8_6. The last range runs to decimal.MaxValue, so no positive
        /// amount falls outside a table. The fourth value steps through the same eleven figures,
        /// 1.92 up to 35.00, in every table. The third value is 0 in each first row, and only the
        /// first three values differ between tables.
        /// </summary>
        public static IReadOnlyCollection<IsrTableEntry> GetTable(string tableId)
        {
            // Ids that share a row set are grouped in one arm with "or", for example TBL_ANEXO8_6,
            // _7 and _19, so editing that arm changes all three at once. TBL_ANEXO8_1 holds the
            // same rows as the TBL_ANEXO8_18 arm but in a separate arm, so either can be edited
            // without the other. Some tables are whole multiples of TBL_ANEXO8_6. Its first upper
            // bound, 844.59, becomes 1689.18 in TBL_ANEXO8_8 (twice) and 2533.77 in TBL_ANEXO8_9
            // (three times). Any other id, including null or a differently cased string, matches
            // the discard and recursively returns TBL_ANEXO8_6's rows. An unknown id therefore
            // yields data rather than an error.
            return tableId switch
            {
                "TBL_ANEXO8_1" => new List<IsrTableEntry> {
                    new(0.01m, 10135.11m, 0m, 1.92m), new(10135.12m, 86022.11m, 194.59m, 6.40m), 
                    new(86022.12m, 151176.19m, 5051.37m, 10.88m), new(151176.20m, 175735.66m, 12140.13m, 16.00m),
                    new(175735.67m, 210403.69m, 16069.64m, 17.92m), new(210403.70m, 424353.97m, 22282.14m, 21.36m),
                    new(424353.98m, 668840.14m, 67981.92m, 23.52m), new(668840.15m, 1276925.98m, 125485.07m, 30.00m),
                    new(1276925.99m, 1702567.97m, 307910.81m, 32.00m), new(1702567.98m, 5107703.92m, 444116.23m, 34.00m),
                    new(5107703.93m, decimal.MaxValue, 1601862.46m, 35.00m)
                },
                "TBL_ANEXO8_2" => new List<IsrTableEntry> {
                    new(0.01m, 27.78m, 0.00m, 1.92m), new(27.79m, 235.81m, 0.53m, 6.40m), 
                    new(235.82m, 414.41m, 13.85m, 10.88m), new(414.42m, 481.73m, 33.28m, 16.00m),
                    new(481.74m, 576.76m, 44.05m, 17.92m), new(576.77m, 1163.25m, 61.08m, 21.36m),
                    new(1163.26m, 1833.44m, 186.35m, 23.52m), new(1833.45m, 3500.35m, 343.98m, 30.00m),
                    new(3500.36m, 4667.13m, 844.05m, 32.00m), new(4667.14m, 14001.38m, 1217.42m, 34.00m),
                    new(14001.39m, decimal.MaxValue, 4391.07m, 35.00m)
                },
                "TBL_ANEXO8_3" => new List<IsrTableEntry> {
                    new(0.01m, 194.46m, 0.00m, 1.92m), new(194.47m, 1650.67m, 3.71m, 6.40m), 
                    new(1650.68m, 2900.87m, 96.95m, 10.88m), new(2900.88m, 3372.11m, 232.96m, 16.00m),
                    new(3372.12m, 4037.32m, 308.35m, 17.92m), new(4037.33m, 8142.75m, 427.56m, 21.36m),
                    new(8142.76m, 12834.08m, 1304.45m, 23.52m), new(12834.09m, 24502.45m, 2407.86m, 30.00m),
                    new(24502.46m, 32669.91m, 5908.35m, 32.00m), new(32669.92m, 98009.66m, 8521.94m, 34.00m),
                    new(98009.67m, decimal.MaxValue, 30737.49m, 35.00m)
                },
                "TBL_ANEXO8_4" => new List<IsrTableEntry> {
                    new(0.01m, 277.80m, 0.00m, 1.92m), new(277.81m, 2358.10m, 5.30m, 6.40m), 
                    new(2358.11m, 4144.10m, 138.50m, 10.88m), new(4144.11m, 4817.30m, 332.80m, 16.00m),
                    new(4817.31m, 5767.60m, 440.50m, 17.92m), new(5767.61m, 11632.50m, 610.80m, 21.36m),
                    new(11632.51m, 18334.40m, 1863.50m, 23.52m), new(18334.41m, 35003.50m, 3439.80m, 30.00m),
                    new(35003.51m, 46671.30m, 8440.50m, 32.00m), new(46671.31m, 140013.80m, 12174.20m, 34.00m),
                    new(140013.81m, decimal.MaxValue, 43910.70m, 35.00m)
                },
                "TBL_ANEXO8_5" => new List<IsrTableEntry> {
                    new(0.01m, 416.70m, 0.00m, 1.92m), new(416.71m, 3537.15m, 7.95m, 6.40m), 
                    new(3537.16m, 6216.15m, 207.75m, 10.88m), new(6216.16m, 7225.95m, 499.20m, 16.00m),
                    new(7225.96m, 8651.40m, 660.75m, 17.92m), new(8651.41m, 17448.75m, 916.20m, 21.36m),
                    new(17448.76m, 27501.60m, 2795.25m, 23.52m), new(27501.61m, 52505.25m, 5159.70m, 30.00m),
                    new(52505.26m, 70006.95m, 12660.75m, 32.00m), new(70006.96m, 210020.70m, 18261.30m, 34.00m),
                    new(210020.71m, decimal.MaxValue, 65866.05m, 35.00m)
                },
                "TBL_ANEXO8_6" or "TBL_ANEXO8_7" or "TBL_ANEXO8_19" => new List<IsrTableEntry> {
                    new(0.01m, 844.59m, 0.00m, 1.92m), new(844.60m, 7168.51m, 16.22m, 6.40m), 
                    new(7168.52m, 12598.02m, 420.95m, 10.88m), new(12598.03m, 14644.64m, 1011.68m, 16.00m),
                    new(14644.65m, 17533.64m, 1339.14m, 17.92m), new(17533.65m, 35362.83m, 1856.84m, 21.36m),
                    new(35362.84m, 55736.68m, 5665.16m, 23.52m), new(55736.69m, 106410.50m, 10457.09m, 30.00m),
                    new(106410.51m, 141880.66m, 25659.23m, 32.00m), new(141880.67m, 425641.99m, 37009.69m, 34.00m),
                    new(425642.00m, decimal.MaxValue, 133488.54m, 35.00m)
                },
                "TBL_ANEXO8_8" or "TBL_ANEXO8_23" or "TBL_ANEXO8_24" => new List<IsrTableEntry> {
                    new(0.01m, 1689.18m, 0.00m, 1.92m), new(1689.19m, 14337.02m, 32.44m, 6.40m), 
                    new(14337.03m, 25196.04m, 841.90m, 10.88m), new(25196.05m, 29289.28m, 2023.36m, 16.00m),
                    new(29289.29m, 35067.28m, 2678.28m, 17.92m), new(35067.29m, 70725.66m, 3713.68m, 21.36m),
                    new(70725.67m, 111473.36m, 11330.32m, 23.52m), new(111473.37m, 212821.00m, 20914.18m, 30.00m),
                    new(212821.01m, 283761.32m, 51318.46m, 32.00m), new(283761.33m, 851283.98m, 74019.38m, 34.00m),
                    new(851283.99m, decimal.MaxValue, 266977.08m, 35.00m)
                },
                "TBL_ANEXO8_9" or "TBL_ANEXO8_20" => new List<IsrTableEntry> {
                    new(0.01m, 2533.77m, 0.00m, 1.92m), new(2533.78m, 21505.53m, 48.66m, 6.40m), 
                    new(21505.54m, 37794.06m, 1262.85m, 10.88m), new(37794.07m, 43933.92m, 3035.04m, 16.00m),
                    new(43933.93m, 52600.92m, 4017.42m, 17.92m), new(52600.93m, 106088.49m, 5570.52m, 21.36m),
                    new(106088.50m, 167210.04m, 16995.48m, 23.52m), new(167210.05m, 319231.50m, 31371.27m, 30.00m),
                    new(319231.51m, 425641.98m, 76977.69m, 32.00m), new(425641.99m, 1276925.97m, 111029.07m, 34.00m),
                    new(1276925.98m, decimal.MaxValue, 400465.62m, 35.00m)
                },
                "TBL_ANEXO8_10" or "TBL_ANEXO8_25" => new List<IsrTableEntry> {
                    new(0.01m, 3378.36m, 0.00m, 1.92m), new(3378.37m, 28674.04m, 64.88m, 6.40m), 
                    new(28674.05m, 50392.08m, 1683.80m, 10.88m), new(50392.09m, 58578.56m, 4046.72m, 16.00m),
                    new(58578.57m, 70134.56m, 5356.56m, 17.92m), new(70134.57m, 141451.32m, 7427.36m, 21.36m),
                    new(141451.33m, 222946.72m, 22660.64m, 23.52m), new(222946.73m, 425642.00m, 41828.36m, 30.00m),
                    new(425642.01m, 567522.64m, 102636.92m, 32.00m), new(567522.65m, 1702567.96m, 148038.76m, 34.00m),
                    new(1702567.97m, decimal.MaxValue, 533954.16m, 35.00m)
                },
                "TBL_ANEXO8_11" => new List<IsrTableEntry> {
                    new(0.01m, 4222.95m, 0.00m, 1.92m), new(4222.96m, 35842.55m, 81.10m, 6.40m), 
                    new(35842.56m, 62990.10m, 2104.75m, 10.88m), new(62990.11m, 73223.20m, 5058.40m, 16.00m),
                    new(73223.21m, 87668.20m, 6695.70m, 17.92m), new(87668.21m, 176814.15m, 9284.20m, 21.36m),
                    new(176814.16m, 278683.40m, 28325.80m, 23.52m), new(278683.41m, 532052.50m, 52285.45m, 30.00m),
                    new(532052.51m, 709403.30m, 128296.15m, 32.00m), new(709403.31m, 2128209.95m, 185048.45m, 34.00m),
                    new(2128209.96m, decimal.MaxValue, 667442.70m, 35.00m)
                },
                "TBL_ANEXO8_12" or "TBL_ANEXO8_21" or "TBL_ANEXO8_26" => new List<IsrTableEntry> {
                    new(0.01m, 5067.54m, 0.00m, 1.92m), new(5067.55m, 43011.06m, 97.32m, 6.40m), 
                    new(43011.07m, 75588.12m, 2525.70m, 10.88m), new(75588.13m, 87867.84m, 6070.08m, 16.00m),
                    new(87867.85m, 105201.84m, 8034.84m, 17.92m), new(105201.85m, 212176.98m, 11141.04m, 21.36m),
                    new(212176.99m, 334420.08m, 33990.96m, 23.52m), new(334420.09m, 638463.00m, 62742.54m, 30.00m),
                    new(638463.01m, 851283.96m, 153955.38m, 32.00m), new(851283.97m, 2553851.94m, 222058.14m, 34.00m),
                    new(2553851.95m, decimal.MaxValue, 800931.24m, 35.00m)
                },
                "TBL_ANEXO8_13" => new List<IsrTableEntry> {
                    new(0.01m, 5912.13m, 0.00m, 1.92m), new(5912.14m, 50179.57m, 113.54m, 6.40m), 
                    new(50179.58m, 88186.14m, 2946.65m, 10.88m), new(88186.15m, 102512.48m, 7081.76m, 16.00m),
                    new(102512.49m, 122735.48m, 9373.98m, 17.92m), new(122735.49m, 247539.81m, 12997.88m, 21.36m),
                    new(247539.82m, 390156.76m, 39656.12m, 23.52m), new(390156.77m, 744873.50m, 73199.63m, 30.00m),
                    new(744873.51m, 993164.62m, 179614.61m, 32.00m), new(993164.63m, 2979493.93m, 259067.83m, 34.00m),
                    new(2979493.94m, decimal.MaxValue, 934419.78m, 35.00m)
                },
                "TBL_ANEXO8_14" or "TBL_ANEXO8_27" => new List<IsrTableEntry> {
                    new(0.01m, 6756.72m, 0.00m, 1.92m), new(6756.73m, 57348.08m, 129.76m, 6.40m), 
                    new(57348.09m, 100784.16m, 3367.60m, 10.88m), new(100784.17m, 117157.12m, 8093.44m, 16.00m),
                    new(117157.13m, 140269.12m, 10713.12m, 17.92m), new(140269.13m, 282902.64m, 14854.72m, 21.36m),
                    new(282902.65m, 445893.44m, 45321.28m, 23.52m), new(445893.45m, 851284.00m, 83656.72m, 30.00m),
                    new(851284.01m, 1135045.28m, 205273.84m, 32.00m), new(1135045.29m, 3405135.92m, 296077.52m, 34.00m),
                    new(3405135.93m, decimal.MaxValue, 1067908.32m, 35.00m)
                },
                "TBL_ANEXO8_15" => new List<IsrTableEntry> {
                    new(0.01m, 7601.31m, 0.00m, 1.92m), new(7601.32m, 64516.59m, 145.98m, 6.40m), 
                    new(64516.60m, 113382.18m, 3788.55m, 10.88m), new(113382.19m, 131801.76m, 9105.12m, 16.00m),
                    new(131801.77m, 157802.76m, 12052.26m, 17.92m), new(157802.77m, 318265.47m, 16711.56m, 21.36m),
                    new(318265.48m, 501630.12m, 50986.44m, 23.52m), new(501630.13m, 957694.50m, 94113.81m, 30.00m),
                    new(957694.51m, 1276925.94m, 230933.07m, 32.00m), new(1276925.95m, 3830777.91m, 333087.21m, 34.00m),
                    new(3830777.92m, decimal.MaxValue, 1201396.86m, 35.00m)
                },
                "TBL_ANEXO8_16" or "TBL_ANEXO8_28" => new List<IsrTableEntry> {
                    new(0.01m, 8445.90m, 0.00m, 1.92m), new(8445.91m, 71685.10m, 162.20m, 6.40m), 
                    new(71685.11m, 125980.20m, 4209.50m, 10.88m), new(125980.21m, 146446.40m, 10116.80m, 16.00m),
                    new(146446.41m, 175336.40m, 13391.40m, 17.92m), new(175336.41m, 353628.30m, 18568.40m, 21.36m),
                    new(353628.31m, 557366.80m, 56651.60m, 23.52m), new(557366.81m, 1064105.00m, 104570.90m, 30.00m),
                    new(1064105.01m, 1418806.60m, 256592.30m, 32.00m), new(1418806.61m, 4256419.90m, 370096.90m, 34.00m),
                    new(4256419.91m, decimal.MaxValue, 1334885.40m, 35.00m)
                },
                "TBL_ANEXO8_17" => new List<IsrTableEntry> {
                    new(0.01m, 9290.49m, 0.00m, 1.92m), new(9290.50m, 78853.61m, 178.42m, 6.40m), 
                    new(78853.62m, 138578.22m, 4630.45m, 10.88m), new(138578.23m, 161091.04m, 11128.48m, 16.00m),
                    new(161091.05m, 192870.04m, 14730.54m, 17.92m), new(192870.05m, 388991.13m, 20425.24m, 21.36m),
                    new(388991.14m, 613103.48m, 62316.76m, 23.52m), new(613103.49m, 1170515.50m, 115027.99m, 30.00m),
                    new(1170515.51m, 1560687.26m, 282251.53m, 32.00m), new(1560687.27m, 4682061.89m, 407106.59m, 34.00m),
                    new(4682061.90m, decimal.MaxValue, 1468373.94m, 35.00m)
                },
                "TBL_ANEXO8_18" or "TBL_ANEXO8_22" or "TBL_ANEXO8_29" or "TBL_ANEXO8_31" => new List<IsrTableEntry> {
                    new(0.01m, 10135.11m, 0m, 1.92m), new(10135.12m, 86022.11m, 194.59m, 6.40m), 
                    new(86022.12m, 151176.19m, 5051.37m, 10.88m), new(151176.20m, 175735.66m, 12140.13m, 16.00m),
                    new(175735.67m, 210403.69m, 16069.64m, 17.92m), new(210403.70m, 424353.97m, 22282.14m, 21.36m),
                    new(424353.98m, 668840.14m, 67981.92m, 23.52m), new(668840.15m, 1276925.98m, 125485.07m, 30.00m),
                    new(1276925.99m, 1702567.97m, 307910.81m, 32.00m), new(1702567.98m, 5107703.92m, 444116.23m, 34.00m),
                    new(5107703.93m, decimal.MaxValue, 1601862.46m, 35.00m)
                },
                "TBL_ANEXO8_30" => new List<IsrTableEntry> {
                    new(0.01m, 8952.49m, 0.00m, 1.92m), new(8952.50m, 75984.55m, 171.88m, 6.40m), 
                    new(75984.56m, 133536.07m, 4461.94m, 10.88m), new(133536.08m, 155229.80m, 10723.55m, 16.00m),
                    new(155229.81m, 185852.57m, 14194.54m, 17.92m), new(185852.58m, 374837.88m, 19682.13m, 21.36m),
                    new(374837.89m, 590795.99m, 60049.40m, 23.52m), new(590796.00m, 1127926.84m, 110842.74m, 30.00m),
                    new(1127926.85m, 1503902.46m, 271981.99m, 32.00m), new(1503902.47m, 4511707.37m, 392294.17m, 34.00m),
                    new(4511707.38m, decimal.MaxValue, 1414947.85m, 35.00m)
                },
                _ => GetTable("TBL_ANEXO8_6")
            };
        }
    }
}
