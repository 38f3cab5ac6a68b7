/*
 * Pairs an attribute name with the comparison operator applied to it.
 */
namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    public class FilterCriteria
    {
        public string AttributeName { get; set; }

        public OperatorType CompareOperator { get; set; }
    }
}
