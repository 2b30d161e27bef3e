/*
 * Holds small parameter records, plus extension overloads that let dfetch and ifetch take a
 * composite format for the field name. For example, ifetch("rate{0}", 2) reads the field rate2.
 */
namespace NorleRio
{
    public class CustomerSpecificParameters
    {
        public bool SpreadGPSFlag;
        public int DorvetixPrewetNdx;
        public CustomerSpecificParameters(bool spreadGPSFlag, int dorvetixPrewetNdx)
        {
            SpreadGPSFlag = spreadGPSFlag;
            DorvetixPrewetNdx = dorvetixPrewetNdx;
        }
    }

    internal static class StmtHelperExtensions
    {
        /// <summary>
        /// The inner one-string call binds to the helper's own fetch when it has one, since C#
        /// prefers instance methods to extensions. A field name with unescaped braces makes
        /// string.Format throw FormatException.
        /// </summary>
        public static double dfetch(this StmtHelper stmt, string field, params object[] args)
        {
            return stmt.dfetch(string.Format(field, args));
        }

        public static int ifetch(this StmtHelper stmt, string field, params object[] args)
        {
            return stmt.ifetch(string.Format(field, args));
        }
    }

    public static class SqlStmtExtensions
    {
        /// <summary>
        /// The same formatting overloads, for SqlStmt.
        /// </summary>
        public static double dfetch(this SqlStmt stmt, string field, params object[] args)
        {
            return stmt.dfetch(string.Format(field, args));
        }

        public static int ifetch(this SqlStmt stmt, string field, params object[] args)
        {
            return stmt.ifetch(string.Format(field, args));
        }
    }

    /// <summary>
    /// Plain per-handheld settings, taken in constructor order and stored without any check or
    /// conversion.
    /// </summary>
    public class HCParameters
    {
        public int HandCode;
        public double BrineDensity;
        public double PercentSodium;
        public double DryWidth;
        public int MaxSaltRate;
        public int WetRateNdx;
        public int PrewetRateNdx;
        public HCParameters(int hc, double bd, double ps, double dw, int msr, int wrn, int pwrn)
        {
            HandCode = hc;
            BrineDensity = bd;
            PercentSodium = ps;
            DryWidth = dw;
            MaxSaltRate = msr;
            WetRateNdx = wrn;
            PrewetRateNdx = pwrn;
        }
    }

}
