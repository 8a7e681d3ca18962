/*
 * Pop-up window view model with a name, an image URL, an integer action code and an option string.
 */
using System;
using Calabash.UI.Common;

namespace torsavia.Abstract
{
    public interface IADPopup : IWindowViewModel
    {
        string Name { get; set; }
        string ImageUrl { get; set; }

        int Action { get; set; }

        string Option { get; set; }
    }
}
