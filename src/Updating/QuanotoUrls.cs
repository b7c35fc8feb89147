/*
 * Constant web addresses for the what's-new page and the help page.
 */
namespace LiveView.Logic.Updating
{
    public static class QuanotoUrls
    {
        public const string WhatIsNew = "https://www.vendor.example/whats-new/";
        public const string Help = "https://www.vendor.example/installation-and-manuals/";
    }
}
