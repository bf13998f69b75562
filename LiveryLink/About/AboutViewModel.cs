/*
 * Holds the About view's version label, built once in the constructor as "Version " plus the given
 * version.
 */
namespace LiveryLink.About
{
    using System;
    using CommunityToolkit.Mvvm.ComponentModel;

    public class AboutViewModel : ObservableObject
    {
        public string VersionText { get; set; }

        public AboutViewModel(Version appVersion)
        {
            this.VersionText = $"Version {appVersion}";
        }
    }
}
