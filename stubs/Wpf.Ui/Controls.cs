// Plain stand-in for the WPF-UI library (XAML namespace http://schemas.lepo.co/wpfui/2022/xaml).
// It holds only the controls, properties and symbols that Kavach Pro's windows use, each built on
// the standard WPF control of the same kind; it is not the WPF-UI library.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls
{
    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Success,
        Caution,
        Danger,
        Transparent,
    }

    public enum SymbolRegular
    {
        Alert24,
        ArrowSync24,
        CheckmarkCircle28,
        Desktop24,
        Dismiss24,
        DocumentAdd24,
        Flash24,
        Folder24,
        FolderAdd24,
        History24,
        Home24,
        Info24,
        LockClosed24,
        Search24,
        Settings24,
        Shield24,
        ShieldCheckmark24,
        ShieldDismiss24,
        ShieldError24,
        UsbStick24,
        Warning28,
    }

    /// <summary>A window; ExtendsContentIntoTitleBar is kept, the standard title bar stays.</summary>
    public class FluentWindow : Window
    {
        /// <summary>
        /// Has no effect in this stub; in WPF-UI setting it extends the window content into the
        /// title-bar area.
        /// </summary>
        public bool ExtendsContentIntoTitleBar { get; set; }
    }

    /// <summary>Shows the window title as a line of text.</summary>
    public class TitleBar : System.Windows.Controls.TextBlock
    {
        /// <summary>
        /// WPF-UI's TitleBar also draws window buttons such as minimise and close; this stub shows
        /// only the title text.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata("", (d, e) => ((TitleBar)d).Text = e.NewValue as string ?? ""));

        public TitleBar()
        {
            Margin = new Thickness(12, 8, 12, 8);
            FontWeight = FontWeights.SemiBold;
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    /// <summary>A standard button with an appearance colour and an optional icon shown when it has no content.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance((ControlAppearance)e.NewValue)));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(object), typeof(Button),
            new PropertyMetadata(null, (d, e) => { var b = (Button)d; if (b.Content == null) b.Content = e.NewValue; }));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        public object? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        private void ApplyAppearance(ControlAppearance appearance)
        {
            string? color = appearance switch
            {
                ControlAppearance.Primary => "#0284c7",
                ControlAppearance.Success => "#16a34a",
                ControlAppearance.Caution => "#d97706",
                ControlAppearance.Danger => "#dc2626",
                _ => null
            };
            // Secondary and Transparent both give a transparent background here, whereas in WPF-UI
            // Secondary is a filled, themed button.
            Background = color == null ? Brushes.Transparent : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            if (color != null) Foreground = Brushes.White;
        }
    }

    /// <summary>A symbol drawn as a text glyph.</summary>
    public class SymbolIcon : System.Windows.Controls.TextBlock
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Shield24, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

        public SymbolIcon()
        {
            Text = Glyph(Symbol);
            VerticalAlignment = VerticalAlignment.Center;
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        private static string Glyph(SymbolRegular symbol) => symbol switch
        {
            SymbolRegular.Alert24 => "🔔",
            SymbolRegular.ArrowSync24 => "⟳",
            SymbolRegular.CheckmarkCircle28 => "✔",
            SymbolRegular.Desktop24 => "🖥",
            SymbolRegular.Dismiss24 => "✕",
            SymbolRegular.DocumentAdd24 => "📄",
            SymbolRegular.Flash24 => "⚡",
            SymbolRegular.Folder24 or SymbolRegular.FolderAdd24 => "📁",
            SymbolRegular.History24 => "🕘",
            SymbolRegular.Home24 => "⌂",
            SymbolRegular.Info24 => "ℹ",
            SymbolRegular.LockClosed24 => "🔒",
            SymbolRegular.Search24 => "🔍",
            SymbolRegular.Settings24 => "⚙",
            SymbolRegular.ShieldDismiss24 or SymbolRegular.ShieldError24 => "⛨",
            SymbolRegular.UsbStick24 => "💾",
            SymbolRegular.Warning28 => "⚠",
            _ => "🛡"
        };
    }

    /// <summary>The markup form {ui:SymbolIcon Name}.</summary>
    public class SymbolIconExtension : MarkupExtension
    {
        public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

        public SymbolRegular Symbol { get; set; }

        public override object ProvideValue(System.IServiceProvider serviceProvider) => new SymbolIcon { Symbol = Symbol };
    }

    /// <summary>A rounded, padded panel.</summary>
    public class Card : System.Windows.Controls.Border
    {
        public Card()
        {
            Padding = new Thickness(16);
            CornerRadius = new CornerRadius(8);
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0x94, 0xa3, 0xb8));
        }
    }

    /// <summary>A progress indicator (IsIndeterminate comes from the standard progress bar).</summary>
    public class ProgressRing : System.Windows.Controls.ProgressBar
    {
    }

    /// <summary>A text box whose placeholder is shown as its tooltip.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata("", (d, e) => ((TextBox)d).ToolTip = e.NewValue));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
    }
}
