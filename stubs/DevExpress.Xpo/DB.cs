// Stand-in for DevExpress XPO (and the database engines), written for ScaleServerService.

namespace DevExpress.Xpo.DB
{
    /// <summary>
    /// XPO defines more options than this stub.
    /// </summary>
    public enum AutoCreateOption
    {
        DatabaseAndSchema
    }

    public enum SortingDirection
    {
        Ascending,
        Descending
    }
}
