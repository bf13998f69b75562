/*
 * Presents one installed livery to the browser: manifest data, a formatted size, a tooltip and a
 * thumbnail, plus commands to share, open, re-thumbnail and delete it. The constructor stores the
 * manifest and module and calls RefreshThumbnail. RefreshThumbnail picks a thumb file from the
 * livery folder, or a bundled default chosen by aircraft type, and decodes it. SetThumbnail writes
 * a resized image through the manifest and then calls RefreshThumbnail again, so ThumbnailUri,
 * Thumbnail and HasThumbnail show what was last read. The RelayCommand methods become bindable
 * commands.
 */
namespace LiveryLink.Browser
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using LiveryLink.Common;
    using LiveryLink.Core;
    using LiveryLink.Network;
    using MessageBox = System.Windows.MessageBox;

    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public partial class LiveryViewModel : ObservableObject
    {
        private const string DefaultThumbnailFixed = "pack://application:,,,/Assets/default_thumbnail_fixed.jpg";
        private const string DefaultThumbnailRotary = "pack://application:,,,/Assets/default_thumbnail_rotary.jpg";

        /// <summary>
        /// Matched against the folder's file names ignoring case; the first matching file in
        /// enumeration order wins, so the order of this array sets no priority.
        /// </summary>
        private static readonly string[] _thumbnailFilenames = ["thumb.jpg", "thumb.jpeg", "thumb.png", "thumb.bmp"];
        private static readonly string[] _validThumbnailExtensions = [".bmp", ".jpg", ".jpeg", ".png"];

        /// <summary>
        /// Cache for Size, filled on the first read and not cleared afterwards.
        /// </summary>
        private string size;

        /// <summary>URI of the current thumbnail image (fallback included).</summary>
        [ObservableProperty]
        private Uri thumbnailUri;

        /// <summary>The decoded image source to display.</summary>
        [ObservableProperty]
        private ImageSource thumbnail;

        /// <summary>True if a custom thumbnail exists on disk.</summary>
        [ObservableProperty]
        private bool hasThumbnail;

        private string DebuggerDisplay => $"[{Manifest.GetType().Name}/{Manifest.Source}] {Manifest.Name} ({Manifest.Module?.Name})";

        public LiveryViewModel(
            LiveryManifest manifest,
            ModuleViewModel module)
        {
            this.Manifest = manifest;
            this.Module = module;
            this.Thumbnail = null;
            this.ThumbnailUri = null;
            this.RefreshThumbnail();
        }

        /// <summary>
        /// Gets the date the livery was installed
        /// </summary>
        public DateOnly? DateInstalled => Manifest.DateInstalled;

        /// <summary>
        /// Gates the GetShareLink command: only liveries from user files or Google Drive can be
        /// shared.
        /// </summary>
        public bool CanShare => Manifest.Source == LiverySource.UserFiles
            || Manifest.Source == LiverySource.GoogleDrive;

        /// <summary>
        /// Gets the livery's manifest
        /// </summary>
        public LiveryManifest Manifest { get; }

        public ModuleViewModel Module { get; }

        /// <summary>
        /// Gets the fancy title of the livery
        /// </summary>
        public string Title => Manifest.Name;

        /// <summary>
        /// Gets the size of the livery on disk, in megabytes or gigabytes.
        /// </summary>
        public string Size
        {
            get
            {
                if (this.size != null)
                {
                    return this.size;
                }

                // Values above 1024 MB are shown in GB to two places, so 1536 gives "1.5 Gb",
                // while exactly 1024 stays "1024 Mb".
                this.size = Manifest.SizeOnDisk > 1024
                    ? $"{Math.Round(Manifest.SizeOnDisk / 1024d, 2)} Gb"
                    : $"{Manifest.SizeOnDisk} Mb";
                return this.size;
            }
        }

        public bool ShowToolTip => true;

        public string ToolTip
        {
            get
            {
                if (!Manifest.IsManualInstall)
                {
                    return "This livery was shared with you by another player";
                }

                return "You installed this livery, and can apply it in-game";
            }
        }

        private void RefreshThumbnail()
        {
            string path = null;

            if (!string.IsNullOrWhiteSpace(Manifest.Path))
            {
                // Only the top level of the folder is searched, and a file named THUMB.PNG matches
                // because case is ignored.
                path = Directory.EnumerateFiles(Manifest.Path)
                    .FirstOrDefault(f => _thumbnailFilenames.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
            }

            // Set before the fallback is chosen, so it is true only for a real file on disk and
            // false for the bundled defaults.
            this.HasThumbnail = path != null;

            if (path == null)
            {
                // A livery with no module, or with a module that is not rotary, falls back to the
                // fixed-wing image.
                path = Manifest.Module?.AircraftType == AircraftType.Rotary
                    ? DefaultThumbnailRotary
                    : DefaultThumbnailFixed;
            }

            this.ThumbnailUri = new Uri(path);

            // Bundled pack resources are decoded straight from their URI; disk files take the
            // stream path below.
            if (path.StartsWith("pack://"))
            {
                this.Thumbnail = BitmapFrame.Create(
                    new Uri(path),
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);
                return;
            }

            // FileShare.ReadWrite lets the file open while another process writes it, and OnLoad
            // decodes the whole image before the stream is disposed, so the file is not left
            // locked.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            this.Thumbnail = BitmapFrame.Create(
                fs,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
        }

        public async Task SetThumbnail(string file)
        {
            if (Settings.Instance.PromptToOverwriteThumbnails && !this.Thumbnail.ToString().StartsWith("pack://"))
            {
                string message = $"Are you sure you want to overwrite the thumbnail for:{Environment.NewLine}\"{Manifest.Name}\"?";
                if (MessageBox.Show(message, "Replace thumbnail?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // A missing file returns silently, after any prompt has already been answered.
            if (!File.Exists(file))
            {
                return;
            }

            // The image is resized with 512 as the argument and keeps the source file's extension.
            byte[] bytes = (await File.ReadAllBytesAsync(file)).ResizeImage(512);
            Manifest.Thumbnail = new LiveryImage(ImageType.Thumb, bytes, Path.GetExtension(file));
            // Saved into the livery folder with true as the second argument; RefreshThumbnail then
            // re-reads the folder so the new file is shown.
            await Manifest.Thumbnail.Save(Manifest.Path, true);
            this.RefreshThumbnail();
        }

        [RelayCommand(CanExecute = nameof(CanShare))]
        private void GetShareLink()
        {
            if (Manifest.Url != null)
            {
                // Passing true asks the clipboard to keep the link after the application exits;
                // the current thumbnail goes with the copied-link notification.
                Clipboard.SetDataObject(Manifest.Url, true);
                Event.Notify.ShareLinkCopied(this.Thumbnail.ToLiveryImage(ImageType.Thumb));
                return;
            }

            // Without a URL the user gets an error notification and the clipboard is left
            // unchanged.
            Event.Notify.Error("Couldn't get a share link!");
        }

        [RelayCommand]
        private void OpenLiveryFolder()
        {
            if (Manifest.Path == null)
            {
                return;
            }

            if (!Directory.Exists(Manifest.Path))
            {
                return;
            }

            // The /select switch opens the parent folder in Explorer with the livery folder
            // highlighted.
            Process.Start("explorer.exe", $"/select,\"{Manifest.Path}\"");
        }

        [RelayCommand]
        private async Task BrowseForThumbnail()
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog();
            // Opens in the livery folder, or on the Desktop when the manifest has no path.
            dialog.InitialDirectory = Manifest.Path ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.Filter = "Valid Thumbnails|*.bmp;*.jpg;*.jpeg;*.png";

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // The extension is checked again because the dialog filter can be bypassed by typing a
            // name.
            string extension = Path.GetExtension(dialog.FileName);

            if (!_validThumbnailExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                Event.Notify.Error("Invalid file type. Please select a valid image to use as a thumbnail.");
                return;
            }

            await this.SetThumbnail(dialog.FileName).ConfigureAwait(false);
        }

        [RelayCommand]
        private void DeleteLivery()
        {
            string message = $"Are you sure you want to delete{Environment.NewLine}\"{Manifest.Name}\"?";
            if (MessageBox.Show(message, "Delete livery?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // A path that no longer exists is left alone; otherwise the folder and everything
            // under it is removed.
            if (!Path.Exists(Manifest.Path))
            {
                return;
            }

            Directory.Delete(Manifest.Path, recursive: true);
        }

        [RelayCommand]
        private void DeleteAndBlacklistLivery()
        {
            string message = $"Are you sure you want to delete{Environment.NewLine}\"{Manifest.Name}\"{Environment.NewLine}and ignore future shares of this livery?";
            if (MessageBox.Show(message, "Delete livery and blacklist?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            if (!Path.Exists(Manifest.Path))
            {
                return;
            }

            // Only top-level files are deleted, and any ending in manifest.json are kept, so the
            // folder, its manifest and any subfolders stay on disk.
            foreach (string file in Directory.EnumerateFiles(Manifest.Path))
            {
                if (file.EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                File.Delete(file);
            }

            // The manifest is marked as having no description file and saved on a background task;
            // the method returns without waiting for the save.
            Manifest.HasDescriptionFile = false;
            _ = Task.Run(async () => await Manifest.Save().ConfigureAwait(false)).ConfigureAwait(false);
        }
    }
}
