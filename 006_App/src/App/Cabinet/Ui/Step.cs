namespace App.Cabinet.Ui
{
    /// <summary>
    /// Declaration order sets the underlying values 0 through 6 (LiftRod), so reordering changes them.
    /// </summary>
    enum Step { First, Second, Third, Fourth, Fifth, Sixth,
        // The quick-draw kinds the commands use.
        Shelf = First, Upright = Second, Drawer = Third, Door = Fourth, Light = Fifth, Rod = Sixth, LiftRod }

}
