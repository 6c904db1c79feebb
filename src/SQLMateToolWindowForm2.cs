namespace SQLMate
{
    using System.Windows.Forms;

    /// <summary>The control that the SQL Mate tool window holds; the host creates it by its full name.</summary>
    public class SQLMateToolWindowForm2 : UserControl
    {
    }
}
