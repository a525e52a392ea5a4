// Stand-in for DevExpress XPO (and the database engines), written for ScaleServerService.
// Criteria: only "property equals value", which is all the service asks for.

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
    }

    public enum BinaryOperatorType
    {
        Equal
    }

    public class BinaryOperator : CriteriaOperator
    {
        public BinaryOperator(string propertyName, object value)
            : this(propertyName, value, BinaryOperatorType.Equal)
        {
        }

        public BinaryOperator(string propertyName, object value, BinaryOperatorType type)
        {
            PropertyName = propertyName;
            Value = value;
            OperatorType = type;
        }

        internal string PropertyName { get; }

        internal object Value { get; }

        internal BinaryOperatorType OperatorType { get; }
    }
}
