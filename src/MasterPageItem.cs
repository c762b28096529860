/*
 * Plain data holder pairing a title and an icon source with a target Type.
 */
using System;

using Xamarin.Forms;

namespace Nautilus
{
    public class MasterPageItem
    {
        public string Title { get; set; }

        public string IconSource { get; set; }

        public Type TargetType { get; set; }
    }
}
