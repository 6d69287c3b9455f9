using System;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Action sheet selection.
    /// </summary>
    public delegate void ActionSheetSelection(string button, int index);
}
