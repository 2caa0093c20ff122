/*
 * Builds the About content once in BuildContent and presents it in two ways. ShowAsync wraps it in
 * a fixed-width modal window owned by another window, while ShowOverlayAsync hands it to
 * BrowserOverlay inside a host panel. Each caller passes a close action that the OK button
 * invokes, which either closes the window or completes the overlay task. The content reads edition
 * wording, license text and notices from PremiumAccess at build time, so it matches the edition at
 * the moment it is shown. Small helper builders give section titles, body text and clickable links
 * a shared style.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Services;

internal static class AboutDialog
{
    public static async Task ShowAsync(Window owner)
    {
        // Width is fixed, and SizeToContent.Height lets the window grow to fit its content. The
        // MaxHeight set below caps that growth, and past it the ScrollViewer built in BuildContent
        // scrolls instead.
        var dialog = new Window
        {
            Title = Localizer.Tf("About.Title", AppMetadata.ProductName),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        // Prefers the screen that shows the owner and falls back to the primary screen. If neither
        // is available, areaPx becomes 0 and DialogMaxHeightForArea uses its fallback.
        var screen = owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
        // Converts the physical working-area height to device-independent units; for example, 2160
        // px at scaling 2 gives 1080. Math.Max keeps a zero scaling from causing a division by
        // zero.
        var areaPx = screen is null ? 0 : screen.WorkingArea.Height / Math.Max(0.1, screen.Scaling);
        dialog.MaxHeight = DialogMaxHeightForArea(areaPx);
        if (AppIcons.WindowIcon is { } icon)
            dialog.Icon = icon;

        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = BuildContent(includeHeading: false, () => dialog.Close()),
        };

        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// In-app About panel shown as an overlay inside the host panel.
    /// </summary>
    public static Task ShowOverlayAsync(Panel host)
    {
        // The overlay has no title bar, so the heading is drawn inside the content. The OK button
        // completes the returned task with null.
        return BrowserOverlay.ShowAsync<object>(
            host,
            complete => BuildContent(includeHeading: true, onClose: () => complete(null)),
            maxWidth: 480,
            maxContentHeight: null,
            zIndex: 2000);
    }

    /// <summary>
    /// Maximum dialog height for the visible screen work area minus margins.
    /// </summary>
    internal static double DialogMaxHeightForArea(double areaPx)
    {
        // A zero, negative, infinite or NaN area means there is no usable screen size, so a fixed
        // 720 is passed to SettingsDialog.MaxDialogHeight instead.
        if (areaPx <= 0 || double.IsInfinity(areaPx) || double.IsNaN(areaPx))
            return SettingsDialog.MaxDialogHeight(720);

        var fromArea = Math.Max(1, areaPx - 48);
        var dialogCap = SettingsDialog.MaxDialogHeight(areaPx);
        // Takes the smallest of three values: the area minus a 48 margin, the SettingsDialog cap,
        // and the area minus 1. For example, areaPx 800 gives at most 752. A very small area
        // clamps fromArea to 1, so areaPx 30 yields at most 1.
        return Math.Min(Math.Min(fromArea, dialogCap), areaPx - 1);
    }

    internal static Control BuildContent(bool includeHeading, Action onClose)
    {
        // Setting both IsDefault and IsCancel makes Enter and Escape click this button, so either
        // key runs onClose.
        var ok = new Button
        {
            Content = Localizer.T("Dialog.Ok"),
            MinWidth = 88,
            Padding = new Thickness(16, 8),
            IsDefault = true,
            IsCancel = true,
        };
        ok.Click += (_, _) => onClose();

        // The website link follows the current Localizer.Language and is resolved once, when the
        // content is built.
        var website = AppMetadata.WebsiteUrlForLanguage(Localizer.Language);

        var panel = new StackPanel { Spacing = 14 };
        if (includeHeading)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Localizer.Tf("About.Title", AppMetadata.ProductName),
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
            });
        }

        // The image is skipped when the about asset failed to load, because AboutBitmap is then
        // null.
        if (AppIcons.AboutBitmap is { } aboutBmp)
        {
            panel.Children.Add(new Image
            {
                Source = aboutBmp,
                Width = 96,
                Height = 96,
                HorizontalAlignment = HorizontalAlignment.Center,
                Stretch = Stretch.Uniform,
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = AppMetadata.ProductName,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
        });
        panel.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = Localizer.Tf("About.Version", AppMetadata.Version),
                    FontSize = 14,
                    Opacity = 0.9,
                },
                new TextBlock
                {
                    Text = EditionLabel(),
                    FontSize = 14,
                    Opacity = 0.9,
                },
                new TextBlock
                {
                    Text = Localizer.Tf("About.Author", AppMetadata.Author),
                    FontSize = 14,
                    Opacity = 0.9,
                },
                CreateLink(website, website, 14),
            },
        });
        panel.Children.Add(new TextBlock
        {
            Text = EditionTagline(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Opacity = 0.75,
        });

        panel.Children.Add(CreateSectionTitle(Localizer.T("About.Contacts")));
        panel.Children.Add(CreateContactBlock());
        panel.Children.Add(CreateSectionTitle(Localizer.T("About.License")));
        panel.Children.Add(CreateBodyText(
            Localizer.Tf(EditionLicenseKey(), AppMetadata.ProductName)));
        // This notice is emphasised with SemiBold and a higher opacity (0.95) than ordinary body
        // text (0.8).
        if (ShowStoreFuturePaidNotice())
        {
            panel.Children.Add(CreateBodyText(
                Localizer.T("About.StoreFuturePaidNotice"),
                FontWeight.SemiBold,
                0.95));
        }

        panel.Children.Add(CreateBodyText(
            Localizer.Tf("About.AssistantBody", AppMetadata.ProductName)));
        panel.Children.Add(CreateSectionTitle(Localizer.T("About.Credits")));
        panel.Children.Add(CreateCreditsBlock());

        Control actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { ok },
        };

        // The actions row is docked to the bottom and added before the ScrollViewer. With
        // LastChildFill, the ScrollViewer takes the remaining height, so the OK button stays
        // visible while the text scrolls.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        // Horizontal scrolling is disabled so wrapping text blocks wrap at the available width
        // instead of extending sideways.
        root.Children.Add(new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        return root;
    }

    /// <summary>
    /// Any edition value other than Premium, Store or Web falls to the desktop label.
    /// </summary>
    private static string EditionLabel() =>
        PremiumAccess.Edition switch
        {
            AppEditionKind.Premium => Localizer.T("About.EditionPremium"),
            AppEditionKind.Store => Localizer.T("About.EditionStore"),
            AppEditionKind.Web => Localizer.T("About.EditionWeb"),
            _ => Localizer.T("About.EditionDesktop"),
        };

    /// <summary>
    /// Web has no tagline of its own here and shares the default one with every edition that is
    /// neither Premium nor Store.
    /// </summary>
    private static string EditionTagline() =>
        PremiumAccess.Edition switch
        {
            AppEditionKind.Premium => Localizer.T("About.TaglinePremium"),
            AppEditionKind.Store => Localizer.T("About.TaglineStore"),
            _ => Localizer.T("About.Tagline"),
        };

    /// <summary>
    /// Returns a resource key rather than text, and BuildContent formats that key with the product
    /// name. Only the Store edition splits further, depending on whether premium features can
    /// currently be used.
    /// </summary>
    private static string EditionLicenseKey()
    {
        if (PremiumAccess.Edition == AppEditionKind.Premium)
            return "About.LicenseBodyPremium";
        if (PremiumAccess.Edition == AppEditionKind.Store)
            return PremiumAccess.CanUsePremiumFeatures
                ? "About.LicenseBodyStoreComplimentary"
                : "About.LicenseBodyStoreLocked";
        return "About.LicenseBody";
    }

    /// <summary>
    /// The extra notice appears only for the Store edition, and only when
    /// PremiumAccess.ShowComplimentaryStar is set.
    /// </summary>
    private static bool ShowStoreFuturePaidNotice() =>
        PremiumAccess.Edition == AppEditionKind.Store && PremiumAccess.ShowComplimentaryStar;

    private static TextBlock CreateSectionTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
        };
    }

    /// <summary>
    /// Creates a text block styled as a link that shows label and opens url. The website and
    /// credits links pass the same string for both.
    /// </summary>
    private static TextBlock CreateLink(string label, string url, double fontSize = 12)
    {
        var link = new TextBlock
        {
            Text = label,
            FontSize = fontSize,
            Foreground = new SolidColorBrush(Color.Parse("#2563EB")),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            TextDecorations = Avalonia.Media.TextDecorations.Underline,
            TextWrapping = TextWrapping.Wrap,
        };
        link.PointerPressed += (_, e) =>
        {
            // Only the left button opens the url. The success flag from GeoGebraBridge.TryOpenUrl
            // is discarded, so a failed open has no visible effect.
            if (e.GetCurrentPoint(link).Properties.IsLeftButtonPressed)
                GeoGebraBridge.TryOpenUrl(url, out var _);
        };
        return link;
    }

    private static TextBlock CreateBodyText(
        string text,
        FontWeight fontWeight = FontWeight.Normal,
        double opacity = 0.8)
    {
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            FontWeight = fontWeight,
            Opacity = opacity,
            LineHeight = 18,
        };
    }

    private static StackPanel CreateContactBlock()
    {
        // The address is displayed as is and opened as a mailto: url.
        var email = CreateLink(
            AppMetadata.ContactEmail,
            "mailto:" + AppMetadata.ContactEmail);

        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                CreateBodyText(Localizer.T("About.ContactIntro")),
                email,
            },
        };
    }

    private static StackPanel CreateCreditsBlock()
    {
        // The credits link also follows the current Localizer.Language.
        var geometryUrl = GeoGebraBridge.GeometryUrl(Localizer.Language);
        var geogebraSite = CreateLink(geometryUrl, geometryUrl);

        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                CreateBodyText(Localizer.Tf("About.CreditsBody", AppMetadata.ProductName)),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = Localizer.T("Msg.GeoGebra"),
                            FontSize = 12,
                            Opacity = 0.8,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        geogebraSite,
                    },
                },
            },
        };
    }
}
