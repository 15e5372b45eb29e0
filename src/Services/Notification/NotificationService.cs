/*
 * Builds and shows a small topmost toast window near the bottom-right of the primary screen, with
 * a title, a wrapped message, a close button and an OK button, and closes it after Duration. The
 * static ExitOnOk flag is shared by every instance and decides, when Show runs, whether OK only
 * closes the toast or ends the process. ShowNotificationPopup and ShowAlertPopup set that flag,
 * use a bell or warning symbol as the title, and call Show without a parent window, so placement
 * uses the fallback screen size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Collections;
using Avalonia.Media;
using Esigner.Library;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;


namespace Esigner.Services.Notification
{
    public class NotificationService
    {
        /// <summary>
        /// Because this is static, setting it affects every toast shown afterwards; Show reads it
        /// once, when it wires the OK button.
        /// </summary>
        public static bool ExitOnOk { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The toast is closed this long after Show, whatever the user has done in the meantime.
        /// </summary>
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(4); // Default duration: 4 seconds


        public NotificationService(string title, string message)
        {
            Title = title;
            Message = message;
        }

        /// <summary>
        /// The parent window is used only to read the primary screen's working area; without one, a
        /// 1920x1050 area is assumed.
        /// </summary>
        public void Show(Window parentWindow = null!)
        {
            try
            {

                // A dark, rounded panel holds the whole layout and becomes the window content.
                var notificationBorder = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#333333")),
                    BorderThickness = new Thickness(1), // Optional: for a slim border
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8)
                };


                // Column 0 sizes to the title, and column 1 takes the remaining width, which
                // pushes the close button to the right edge.
                var grid = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),  // Row 0: Title Row
                        new RowDefinition(GridLength.Auto),   // Row 1: Message Row
                        new RowDefinition(GridLength.Auto),   // Row 2: OK button Button

                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),  // Col 0: Icon Column
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))  // Col 1: Close Button
                    }
                };


                // Placed in row 0, column 1 and aligned right, so it shares the top row with the
                // title.
                var closeButton = new Button
                {
                    Content = "x", // Close icon (x)
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    FontSize = 14,
                    Width = 30,
                    Height = 30,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 5, 5),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(closeButton, 0);
                Grid.SetColumn(closeButton, 1);
                grid.Children.Add(closeButton);


                var titleTextBlock = new TextBlock
                {
                    Text = Title,
                    FontSize = 20,
                    Foreground = Brushes.OrangeRed,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };



                Grid.SetRow(titleTextBlock, 0); // Row 0 for the title
                Grid.SetColumn(titleTextBlock, 0); // Title in Col 0
                grid.Children.Add(titleTextBlock);


                var messageTextBlock = new TextBlock
                {
                    Text = Message,
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                // The message sits in a StackPanel that spans both columns, so it is centred under
                // the title row.
                var messageStackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                messageStackPanel.Children.Add(messageTextBlock);
                Grid.SetRow(messageStackPanel, 1); // Row 1 for the message
                Grid.SetColumnSpan(messageStackPanel, 2); // Spanning both columns
                grid.Children.Add(messageStackPanel);

                var okButton = new Button
                {
                    Content = "OK",
                    Background = Brushes.Green,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    Width = 60,
                    Height = 30,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(4)
                };

                // Replaces the top margin of 10 set in the initializer with 30.
                okButton.Margin = new Thickness(0, 30, 0, 0);
                Grid.SetRow(okButton, 3); // Row 3 for the button
                Grid.SetColumnSpan(okButton, 2); // Spanning both columns
                grid.Children.Add(okButton);

                notificationBorder.Child = grid;

                // The transparent window background lets the Border's rounded corners show, and
                // the manual startup location lets the computed Position take effect.
                var notificationWindow = new Window
                {
                    Width = 350,
                    Height = 150,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.Manual, // Manual positioning
                    SystemDecorations = SystemDecorations.None, // No window controls
                    Background = Brushes.Transparent, // Transparent background
                    ShowInTaskbar = false, // Don't show in taskbar
                    Topmost = true, // Keep notification visible on top
                    Content = notificationBorder
                };

                // The close button only closes the toast, even when ExitOnOk is set.
                closeButton.Click += (sender, e) => notificationWindow.Close();

                if (!ExitOnOk)
                {
                    okButton.Click += (sender, e) => { notificationWindow.Close();  };
                }
                else
                {
                    // Ends the whole process with exit code 0 when OK is clicked on an alert.
                    okButton.Click += (sender, e) => { Environment.Exit(0);  };
                }






                int marginX = 20; // Right margin from the edge of the screen
                int marginY = 20; // Bottom margin from the edge of the screen
                int taskbarMargin = 30; // Approximate taskbar height

                // Get the screen size (primary screen)
                PixelRect? workingArea = parentWindow?.Screens?.Primary?.WorkingArea;
                // Only the width and height of the working area are used below. For the fallback
                // area, posX = 1920 - 350 - 20 = 1550 and posY = 1050 - 150 - 20 - 30 = 850.
                Rect primaryScreen = workingArea.HasValue
                    ? new Rect(workingArea.Value.X, workingArea.Value.Y, workingArea.Value.Width, workingArea.Value.Height)
                    : new Rect(0, 0, 1920, 1050); // Fallback size

                // Set the notification position to the bottom-right corner
                int posX = (int)(primaryScreen.Width - notificationWindow.Width - marginX);
                int posY = (int)(primaryScreen.Height - notificationWindow.Height - marginY - taskbarMargin);

                // The auto-close continuation runs on a thread-pool thread, so Close is dispatched
                // to the UI thread.
                notificationWindow.Position = new PixelPoint(posX, posY);

                // Show the notification
                notificationWindow.Show();
                // Automatically close after `Duration`
                Task.Delay(Duration).ContinueWith(_
                    => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => notificationWindow.Close())
                );

            }
            catch (Exception ex)
            {
                // Logs and rethrows so the caller still sees the failure.
                LogService.LogException(ex, "NotificationService");
                throw;
            }
        }

        public static void ShowNotificationPopup(string message)
        {
            try
            {
                // Resetting the flag to false stops an earlier alert's setting from making this
                // toast's OK exit the process.
                ExitOnOk = false;
                // ConvertFromUtf32 returns a two-char surrogate pair for this code point above
                // U+FFFF.
                var notification = new NotificationService($"{char.ConvertFromUtf32(0x1F514)}", message); // (0x1F514)a notification with a bell symbol
                notification.Show();
            }
            catch (Exception ex)
            {
                LogService.LogException(ex, "NotificationService.cs");
                throw;
            }
        }

        public static void ShowAlertPopup(string message)
        {
            try
            {
                // With ExitOnOk true, OK ends the application, while the close button and the
                // timeout only close the toast.
                ExitOnOk = true;
                var notification = new NotificationService($"{char.ConvertFromUtf32(0x26A0)}", message); // (0x26A0) a notification with a warning symbol
                notification.Show();
            }
            catch (Exception ex)
            {
                LogService.LogException(ex, "NotificationService.cs");
                throw;
            }
        }
    }
}
