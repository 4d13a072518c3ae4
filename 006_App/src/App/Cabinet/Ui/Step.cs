namespace App.Cabinet.Ui
{
    /// <summary>
    /// Declaration order sets the underlying values 0 through 5, so reordering changes them.
    /// </summary>
    enum Step { First, Second, Third, Fourth, Fifth, Sixth }

}
