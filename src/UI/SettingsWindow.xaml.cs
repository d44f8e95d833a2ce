/*
 * Edits the settings JSON file in the user's roaming application data folder. The constructor
 * builds the file and default PDF paths, loads the icon, and selects the first print mode. It then
 * loads any saved values and refreshes the placeholders, and this order lets saved values override
 * the defaults. The token is shown either in a masked password box or a plain text box, and the
 * two are synced only when the checkbox toggles. Saving validates the URL and token, rewrites the
 * whole file, and closes the window with DialogResult true.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace OrderPrint.UI;

public partial class SettingsWindow : Window
{
    private readonly string _configPath;
    /// <summary>
    /// Used for the PDF folder when the path box is blank, both as the browse dialog's starting
    /// folder and as the saved PdfSavePath.
    /// </summary>
    private readonly string _defaultPdfPath;
    private bool _isUsingDefaultPdfPath = true;

    public SettingsWindow()
    {
        InitializeComponent();

        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OrderPrint");
        // Makes sure the folder exists so SaveSettings can write appsettings.json into it.
        Directory.CreateDirectory(appDataPath);
        _configPath = Path.Combine(appDataPath, "appsettings.json");
        _defaultPdfPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "OrderPrint");

        // Load icon
        LoadIcon();

        // Set default print mode
        PrintModeComboBox.SelectedIndex = 0;

        LoadSettings();
        UpdatePlaceholders();
    }

    /// <summary>
    /// Any failure while reading the icon is swallowed, so a missing or bad icon file never stops
    /// the window from opening.
    /// </summary>
    private void LoadIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico");
            if (File.Exists(iconPath))
            {
                var uri = new Uri(iconPath, UriKind.Absolute);
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                // OnLoad reads the whole image at EndInit instead of lazily.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                AppIcon.Source = bitmap;
                Icon = bitmap;
            }
        }
        catch
        {
            // Ignore icon loading errors
        }
    }

    private void UpdatePlaceholders()
    {
        UrlPlaceholder.Visibility = string.IsNullOrEmpty(UrlTextBox.Text) ? Visibility.Visible : Visibility.Hidden;
        PdfPathPlaceholder.Visibility = string.IsNullOrEmpty(PdfPathTextBox.Text) ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// The null check covers the handler firing during InitializeComponent, before the named
    /// placeholder control has been assigned.
    /// </summary>
    private void OnUrlTextChanged(object sender, TextChangedEventArgs e)
    {
        if (UrlPlaceholder != null)
        {
            UrlPlaceholder.Visibility = string.IsNullOrEmpty(UrlTextBox.Text) ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void OnPdfPathTextChanged(object sender, TextChangedEventArgs e)
    {
        if (PdfPathPlaceholder != null)
        {
            PdfPathPlaceholder.Visibility = string.IsNullOrEmpty(PdfPathTextBox.Text) ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Copying the value across on each toggle keeps both controls holding the same token. Edits
    /// made in one are otherwise not reflected in the other.
    /// </summary>
    private void OnShowTokenChanged(object sender, RoutedEventArgs e)
    {
        if (ShowTokenCheckBox.IsChecked == true)
        {
            // Show plain text
            TokenTextBox.Text = TokenPasswordBox.Password;
            TokenPasswordBox.Visibility = Visibility.Collapsed;
            TokenTextBox.Visibility = Visibility.Visible;
            TokenTextBox.Focus();
        }
        else
        {
            // Show password masked
            TokenPasswordBox.Password = TokenTextBox.Text;
            TokenTextBox.Visibility = Visibility.Collapsed;
            TokenPasswordBox.Visibility = Visibility.Visible;
            TokenPasswordBox.Focus();
        }
    }

    /// <summary>
    /// Also called directly from LoadSettings with null arguments, which is why it ignores them.
    /// The guard covers calls made before the controls exist. Index 0 disables the path box and
    /// browse button, and any higher index, such as 1, enables them.
    /// </summary>
    private void OnPrintModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PdfPathTextBox == null || BrowseButton == null) return;
        
        var isPdfMode = PrintModeComboBox.SelectedIndex > 0;
        PdfPathTextBox.IsEnabled = isPdfMode;
        BrowseButton.IsEnabled = isPdfMode;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select folder to save PDF orders",
            ShowNewFolderButton = true
        };

        // The dialog starts at the typed path or the default folder, but only if that folder
        // already exists; otherwise it opens at its own default.
        var currentPath = !string.IsNullOrWhiteSpace(PdfPathTextBox.Text) ? PdfPathTextBox.Text : _defaultPdfPath;
        if (Directory.Exists(currentPath))
        {
            dialog.SelectedPath = currentPath;
        }

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            PdfPathTextBox.Text = dialog.SelectedPath;
            _isUsingDefaultPdfPath = false;
            PdfPathTextBox.FontStyle = FontStyles.Normal;
            PdfPathTextBox.Foreground = FindResource("TextLightBrush") as System.Windows.Media.Brush;
        }
    }

    /// <summary>
    /// A missing file leaves the defaults set by the constructor, and each property is optional. If
    /// a value has the wrong type, such as a non-number PrintMode, GetInt32 throws. The warning is
    /// shown, and properties after that point are not applied.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var json = File.ReadAllText(_configPath);
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("PrinterSettings", out var printer))
                {
                    if (printer.TryGetProperty("WebSocketUrl", out var url))
                    {
                        UrlTextBox.Text = url.GetString() ?? "";
                    }
                    if (printer.TryGetProperty("Token", out var token))
                    {
                        // The token is loaded only into the password box, and it reaches the text
                        // box on the next toggle.
                        TokenPasswordBox.Password = token.GetString() ?? "";
                    }
                    if (printer.TryGetProperty("PrintMode", out var printMode))
                    {
                        // Setting SelectedIndex programmatically may not raise SelectionChanged
                        // when the index is unchanged, so the explicit call below keeps the PDF
                        // controls' enabled state in step.
                        PrintModeComboBox.SelectedIndex = printMode.GetInt32();
                        // Force update of controls
                        OnPrintModeChanged(null, null);
                    }
                    if (printer.TryGetProperty("PdfSavePath", out var pdfPath))
                    {
                        var path = pdfPath.GetString() ?? "";
                        // An empty saved path leaves the box blank so its placeholder shows, and
                        // saving will fall back to the default folder.
                        if (!string.IsNullOrEmpty(path))
                        {
                            PdfPathTextBox.Text = path;
                            _isUsingDefaultPdfPath = false;
                            PdfPathTextBox.FontStyle = FontStyles.Normal;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to load settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Get token value from the visible control
        var token = TokenPasswordBox.Visibility == Visibility.Visible 
            ? TokenPasswordBox.Password 
            : TokenTextBox.Text;

        if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
        {
            MessageBox.Show("WebSocket URL is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            UrlTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Printer Token is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            if (TokenPasswordBox.Visibility == Visibility.Visible)
                TokenPasswordBox.Focus();
            else
                TokenTextBox.Focus();
            return;
        }

        try
        {
            // If writing fails, the error is shown and the window stays open with the user's input
            // intact.
            SaveSettings(token);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveSettings(string token)
    {
        // Trimming applies only to a typed path; a blank box saves the default path instead.
        var pdfPath = string.IsNullOrWhiteSpace(PdfPathTextBox.Text) ? _defaultPdfPath : PdfPathTextBox.Text.Trim();
        
        // Create PDF directory if using PDF mode
        if (PrintModeComboBox.SelectedIndex > 0 && !Directory.Exists(pdfPath))
        {
            Directory.CreateDirectory(pdfPath);
        }

        // The whole file is rebuilt from this anonymous object, so any other keys in an existing
        // file are dropped. The reconnect, timeout and log-level values are always written as
        // these fixed numbers. Property names are serialized as written, matching the names
        // LoadSettings reads.
        var settings = new
        {
            PrinterSettings = new
            {
                WebSocketUrl = UrlTextBox.Text.Trim(),
                Token = token.Trim(),
                ReconnectDelaySeconds = 5,
                MaxReconnectDelaySeconds = 60,
                PrintTimeoutSeconds = 30,
                PrintMode = PrintModeComboBox.SelectedIndex,
                PdfSavePath = pdfPath
            },
            Logging = new
            {
                LogLevel = new
                {
                    Default = "Information"
                }
            }
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(settings, options);
        File.WriteAllText(_configPath, json);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false tells the caller of ShowDialog that nothing was saved.
        DialogResult = false;
        Close();
    }
}
