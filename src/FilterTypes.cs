namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Called when the owner of the object opens, for example the drop-down of a filter cell.
    /// </summary>
    public interface IActivate
    {
        void Activate();
    }

    /// <summary>
    /// Called when the owner of the object closes, for example the drop-down of a filter cell.
    /// </summary>
    public interface IDeactivate
    {
        void Deactivate();
    }

    /// <summary>
    /// The operator that a filter dialog or a typed search text applies.
    /// </summary>
    public enum FilterOperator
    {
        Undefined,
        Equals,
        LessThan,
        GreaterThan,
        Contains,
        EndsWith,
        BeginsWith,
        Between,
        Before,
        After
    }

    /// <summary>
    /// The kind of value a column filters, which picks its predefined expressions.
    /// </summary>
    public enum FilterType
    {
        None,
        Text,
        Numeric,
        Date
    }

    /// <summary>
    /// The criterion that a filter cell creates for its column.
    /// </summary>
    public enum FilterCriterionType
    {
        Expression,
        Auto,
        Combined,
        Custom
    }
}
