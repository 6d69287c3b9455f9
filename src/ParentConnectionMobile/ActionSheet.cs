using System;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Action sheet selection.
    /// </summary>
    public delegate void ActionSheetSelection(string button, int index);

    /// <summary>
    /// Shows the page's action sheet and hands the chosen button, with its index in buttons (-1
    /// for cancel or destruction), to the selection.
    /// </summary>
    public class ActionSheet
    {
        public async void DisplayActionSheet(Xamarin.Forms.Page page, string title, string cancel, string destruction, string[] buttons, ActionSheetSelection selection)
        {
            string button = await page.DisplayActionSheet(title, cancel, destruction, buttons);
            selection(button, Array.IndexOf(buttons, button));
        }
    }
}
