/*
 * Fills in the about window once it has loaded: it shows the running assembly's product version,
 * points each hyperlink at a mail, web or local file target, and turns an embedded icon into the
 * displayed image. The constructor subscribes the Loaded handler, so this work runs after
 * InitializeComponent has created the named controls. All hyperlinks share one click handler,
 * which passes the link's target to Process.Start so the shell opens it.
 */
using System;
using System.Windows.Controls;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Documents;

namespace NAntMenu.ShellContextMenu
{
  /// <summary>
  /// Interaction logic for AboutDialog.xaml
  /// </summary>
  public partial class AboutDialog
  {
    #region Constructors

    public AboutDialog()
    {
      InitializeComponent();
      Loaded += AboutDialog_Loaded;
    }

    #endregion

    #region Methods

    void AboutDialog_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      // Determine the application directory
      var assembly = Assembly.GetExecutingAssembly();
      string applicationPath = assembly.Location;
      string applicationDirectory = Path.GetDirectoryName(applicationPath);

      // Display the application version
      FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(applicationPath);
      tbVersion.Text = versionInfo.ProductVersion;

      // Configure the hyperlinks
      ConfigureHyperlink(hlEvrilix, @"mailto:developer@mail.example");
      ConfigureHyperlink(hlQuasaren, @"mailto:contributor@mail.example");
      ConfigureHyperlink(hlCodeplex, @"http://project.example");
      // Local files are resolved against the assembly's directory, so they are found next to it
      // whatever the current directory is.
      ConfigureHyperlink(hlLicense, Path.Combine(applicationDirectory, "License.rtf"));
      ConfigureHyperlink(hlHelp, Path.Combine(applicationDirectory, "NAntMenu.chm"));

      ConfigureHyperlink(hlDonate, @"https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business=developer%40mail%2eexample&item_name=NAntMenu&buyer_credit_promo_code=&buyer_credit_product_category=&buyer_credit_shipping_method=&buyer_credit_user_address_change=&no_shipping=0&no_note=1&tax=0&currency_code=USD&lc=DK&bn=PP%2dDonationsBF&charset=UTF%2d8");

      // Set the icon
      using (Stream stream = assembly.GetManifestResourceStream("NAntMenu.ShellContextMenu.images.nant.ico"))
      using (Icon icon = new Icon(stream, new System.Drawing.Size(128, 128)))
      using (Bitmap bitmap = icon.ToBitmap())
      {
        // The icon is round-tripped through PNG bytes to turn a GDI+ bitmap into a WPF
        // BitmapSource. The stream is left open, so the decoder can still read from it.
        MemoryStream ms = new MemoryStream();

        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // Save leaves the position at the end; without rewinding, the decoder would find no data.
        ms.Seek(0, SeekOrigin.Begin);
        PngBitmapDecoder bd = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.Default);
        imgIcon.Source = bd.Frames[0];
      }
    }

    void ConfigureHyperlink(Hyperlink hl, string uri)
    {
      // The Uri constructor throws for a string that is not an absolute URI; absolute local paths
      // become file URIs.
      hl.NavigateUri = new Uri(uri);
      hl.ToolTip = uri;
      hl.Click += new System.Windows.RoutedEventHandler(Hyperlink_Click);
    }

    void Hyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      Process.Start((sender as Hyperlink).NavigateUri.ToString());
    }

    #endregion
  }
}
