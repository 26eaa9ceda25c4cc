/*
 * A reusable title bar for dialog windows that turns mouse input on the bar into actions on
 * whatever Window hosts it. Title and CloseButtonVisibility are dependency properties, so they can
 * be bound or styled. A double click toggles maximized only on resizable windows, any other press
 * drags the window, and the close button closes it.
 */
namespace PhotoAny.Views.Components;

public partial class DialogTitleBar : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly System.Windows.DependencyProperty TitleProperty =
        System.Windows.DependencyProperty.Register(nameof(Title), typeof(string), typeof(DialogTitleBar), new System.Windows.PropertyMetadata(string.Empty));

    public static readonly System.Windows.DependencyProperty CloseButtonVisibilityProperty =
        System.Windows.DependencyProperty.Register(nameof(CloseButtonVisibility), typeof(System.Windows.Visibility), typeof(DialogTitleBar), new System.Windows.PropertyMetadata(System.Windows.Visibility.Visible));

    public DialogTitleBar()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public System.Windows.Visibility CloseButtonVisibility
    {
        get => (System.Windows.Visibility)GetValue(CloseButtonVisibilityProperty);
        set => SetValue(CloseButtonVisibilityProperty, value);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a Window, and then the press
        // does nothing.
        var window = System.Windows.Window.GetWindow(this);
        if (window == null)
        {
            return;
        }

        // On NoResize or CanMinimize windows, a double click is not treated as a toggle and falls
        // through to DragMove.
        if (e.ClickCount == 2 && window.ResizeMode is System.Windows.ResizeMode.CanResize or System.Windows.ResizeMode.CanResizeWithGrip)
        {
            window.WindowState = window.WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal
                : System.Windows.WindowState.Maximized;
            e.Handled = true;
            return;
        }

        // DragMove throws InvalidOperationException when the left button is no longer pressed.
        // Swallowing it turns such a press into a no-op.
        try
        {
            window.DragMove();
        }
        catch (System.InvalidOperationException)
        {
        }
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.Window.GetWindow(this)?.Close();
    }
}
