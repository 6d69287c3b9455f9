using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Action sheet selection.
    /// </summary>
    public delegate void ActionSheetSelection(string button, int index);
}
