/*
 * Builds one download card per DownloadData item inside a FlexLayout. Each card shows a type
 * badge, a preview image that opens the item's page in the system browser, the item's name, and a
 * bottom area with a hidden progress label, a hidden progress bar and a Download button. The
 * button's command gets the file path, the button, the bar and the label as one tuple. It hides
 * the button, streams the file through Shared.DownloadFileProgress into Shared.userDownloadPath,
 * and then either shows "Item Downloaded" or brings the button back and shows an alert. A card
 * whose file already exists in the download folder starts in the downloaded state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using System.IO;
using Path = System.IO.Path;

namespace SyvaRo.Models
{
    /// <summary>
    /// Holds no state; every card control and its command closure is created fresh inside MakeList,
    /// so each card's handlers only touch that card's own controls.
    /// </summary>
    public class ActionPacks
    {
        /// <summary>
        /// Rebuilds every pack card from Shared.BlenderJsonData. The layout is cleared first so
        /// that repeated calls never duplicate cards. When the data or the list to show (action
        /// packs by default, or the extras) is null, the layout is left empty.
        /// </summary>
        public static void MakeList(FlexLayout flex) => MakeList(flex, Shared.BlenderJsonData?.ActionPacks);

        /// <summary>
        /// Builds from the given list instead of the action packs. Shared.BlenderJsonData must
        /// still be non-null, even when the list comes from somewhere else.
        /// </summary>
        public static void MakeList(FlexLayout flex, List<DownloadData> items)
        {
            // Clearing comes before any null check, so calling with missing data also empties a
            // previously filled layout.
            flex.Clear();
            if (Shared.BlenderJsonData != null)
            {
                if (items != null)
                {
                    foreach (DownloadData ap in items)
                    {
                        // Master Holder
                        var MainHolder = new Border
                        {
                            WidthRequest = 188,
                            HeightRequest = 320,
                            Padding = 4,
                            Stroke = Colors.Transparent,
                            BackgroundColor = Colors.Black,
                            Opacity = 0.7,
                            StrokeThickness = 4,
                            StrokeShape = new RoundRectangle
                            {
                                CornerRadius = new CornerRadius(5, 5, 5, 5),
                            }
                        };
                        // The card is added to the layout before its content is built; the grid
                        // and stacks below are attached to it afterwards.
                        flex.Children.Add(MainHolder);

                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                        // Row 0 takes whatever height remains of the 320 request, and row 1 keeps
                        // 60 units for the progress label, the bar and the button, so long names
                        // cannot push the button off the card.
                        grid.RowDefinitions.Add(new RowDefinition { Height = 60 });
                        grid.Padding = 4;
                        MainHolder.Content = grid;

                        // Master Stack
                        var ms = new VerticalStackLayout { Spacing = 4 };
                        // The top stack holds, in order, the type badge, the preview, the name and
                        // the hidden version label.
                        grid.Add(ms, 0, 0);

                        // Bottom Stack
                        var bs = new VerticalStackLayout
                        {
                            Spacing = 4,
                            VerticalOptions = LayoutOptions.End
                        };
                        // Row 1 holds the bottom stack, which sits at the end of the row so its
                        // controls rest on the card's lower edge.
                        grid.Add(bs, 0, 1);

                        // Info Holder
                        var infoHolder = new Border
                        {
                            HorizontalOptions = LayoutOptions.Fill,
                            Stroke = Color.FromArgb($"#999999"),
                            BackgroundColor = Color.FromArgb($"#999999"),
                            StrokeThickness = 4,
                            StrokeShape = new RoundRectangle
                            {
                                CornerRadius = new CornerRadius(3, 3, 3, 3),
                            }
                        };
                        ms.Children.Add(infoHolder);



                        // Underscores become spaces and TextTransform upper-cases the text on
                        // display. For example, a Type of "action_pack" shows as "ACTION PACK".
                        var ap_type = new Label { Text = ap.Type.Replace('_',' ') };
                        ap_type.HorizontalOptions = LayoutOptions.Fill;
                        ap_type.TextTransform = TextTransform.Uppercase;
                        ap_type.HorizontalTextAlignment = TextAlignment.Center;
                        ap_type.TextColor = Colors.Black;
                        ap_type.FontSize = 8;
                        ap_type.FontAttributes = FontAttributes.Bold;
                        infoHolder.Content = ap_type;

                        // The preview doubles as a link. Its command receives ap.Page as its
                        // parameter, and it stays disabled unless that page is non-empty.
                        var prev = new ImageButton
                        {
                            Source = Shared.GetImageSource(ap.Preview),

                            // Set the size of the button
                            HorizontalOptions = LayoutOptions.Fill,

                            // Make the button untappable
                            IsEnabled = false,
                            HeightRequest = 150,
                            // Attach the command to the button
                            Aspect = Aspect.AspectFit,
                            Command = new Command<string>(async (page) =>
                            {
                                // A null page does nothing. Only a string that Uri accepts as
                                // absolute reaches Browser.OpenAsync.
                                if (page != null)
                                {
                                    // A page that is not an absolute address fails like one
                                    // that cannot be opened. Failures are traced only when
                                    // Shared.isDebug is set.
                                    try
                                    {
                                        Uri uri = new Uri(page);
                                        await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
                                    }
                                    catch
                                    {
                                        if(Shared.isDebug) { System.Diagnostics.Trace.WriteLine($"Cannot open page: {page}"); }
                                    }
                                }
                            })
                        };

                        // Add the command parameter to the button
                        prev.CommandParameter = ap.Page;
                        ms.Children.Add(prev);

                        // If the the parameter exists, enable the button
                        if(!string.IsNullOrEmpty(ap.Page))
                        {
                            // This is the only place the preview becomes tappable, so cards
                            // without a page show a plain image.
                            prev.IsEnabled = true;
                        }

                        var ap_name = new Label { Text = ap.Name };
                        ap_name.HorizontalOptions = LayoutOptions.Start;
                        ms.Children.Add(ap_name);

                        // Starts empty and hidden; nothing in this method fills or shows it.
                        var ap_version = new Label { Text = "" };
                        ap_version.IsVisible = false;
                        ap_version.FontSize = 12;
                        ap_version.HorizontalOptions = LayoutOptions.Start;
                        ms.Children.Add(ap_version);

                        // The text is replaced with "Item Downloaded" on success. It is shown
                        // together with the bar while a download runs.
                        var progress_text = new Label { Text = "Download..." };
                        progress_text.HorizontalOptions = LayoutOptions.Center;
                        progress_text.IsVisible = false;
                        bs.Children.Add(progress_text);

                        // Shared.DownloadFileProgress receives this bar during the download and is
                        // given the job of moving its Progress value.
                        var progressBar = new ProgressBar
                        {
                            ProgressColor = Colors.Orange,  // Set the progress color
                            IsVisible = false,               // Initially hidden
                            Progress = 0                     // Initialize progress to 0
                        };
                        bs.Children.Add(progressBar);

                        
                        // Extract the file name from the file-path
                        string fileName = ap.File.Substring(ap.File.LastIndexOf('/') + 1);
                        // The file name is the text after the last '/', or the whole string when
                        // there is none, because LastIndexOf returns -1 and adding one gives index
                        // 0. For example, "packs/walk.zip" becomes "walk.zip", checked as
                        // Shared.userDownloadPath/walk.zip.
                        string potentialFile = Path.Combine(Shared.userDownloadPath, fileName);


                        // The closure does not read ap directly. Everything it needs arrives
                        // through the tuple set as CommandParameter below, apart from
                        // potentialFile, which it captures from this iteration.
                        var b = new Button
                        {
                            Text = "Download",
                            Command = new Command(async (parameter) =>
                            {
                                 // A null parameter casts to null and takes the else branch that
                                 // only traces.
                                 Tuple<string, Button, ProgressBar, Label> result = (Tuple<string, Button, ProgressBar, Label>)parameter;
                                if (result != null)
                                {
                                    string file_url = result.Item1;
                                    Button clicked_buton = result.Item2;
                                    ProgressBar progressBar = result.Item3;
                                    Label infoText = result.Item4;
                                        
                                        // The button is hidden before the first await, so it
                                        // cannot be tapped again while this download is running.
                                        clicked_buton.IsVisible = false;
                                        progressBar.IsVisible = true;
                                        infoText.IsVisible = true;
                                        
                                        
                                        



                                        // The two parts are joined with no separator inserted, so
                                        // the '/' between them must already be in one of them.
                                        string pack_url = Shared.contentUrl + file_url;

                                        // Extract the file name from the URL
                                        string downloadfileName = file_url.Substring(file_url.LastIndexOf('/') + 1);
                                        // The target name comes from the same ap.File as
                                        // potentialFile, so the existence check after the download
                                        // looks at this same path.
                                        string downloadPath = Path.Combine(Shared.userDownloadPath, downloadfileName);
                                        try
                                        {
                                        // Any exception from the download, including the HTTP and
                                        // file errors it raises, lands in the catch below.
                                        await Shared.DownloadFileProgress(pack_url, downloadPath, progressBar);

                                        // Update the label after the download is complete
                                        infoText.Text = "Item Downloaded";
                                        // Check if the file exists in the download directory


                                        if (System.IO.File.Exists(potentialFile))
                                        {
                                            
                                            // The label stays visible with its new text and the
                                            // bar is hidden, which is the same final look as a
                                            // card built for a file that is already present.
                                            infoText.IsVisible = true; // show info text
                                            progressBar.IsVisible = false; // hide progress bar
                                            
                                        }
                                    }
                                    catch (Exception err)
                                    {
                                        // If the download fails, the card goes back to its button
                                        // and the user is told.
                                        if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Error during download or execution: " + err.Message); }
                                        // Restoring all three controls puts the card back in its
                                        // starting state, so the user can retry.
                                        clicked_buton.IsVisible = true;
                                        progressBar.IsVisible = false;
                                        infoText.IsVisible = false;
                                        await Shell.Current.DisplayAlert("Download Failed", err.Message, "OK");
                                    }
                                    
                                }
                                else
                                {
                                    if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Invalid parameter: The parameter"); }
                                }    
                                
                            })
                        };

                        // Create a tuple With the command parameters
                        var buttonParameter = Tuple.Create(ap.File, b, progressBar, progress_text);

                        // Assign the command parameter to the button
                        b.CommandParameter = buttonParameter;

                        // The button goes last in the bottom stack, under the label and the bar,
                        // which stay hidden until a download starts.
                        bs.Children.Add(b);

                        b.IsVisible = true;

                        // This check runs when the card is built. A pack that is already on disk
                        // shows "Item Downloaded" instead of the button, and rebuilding the list
                        // after a download gives the same result.
                        if (System.IO.File.Exists(potentialFile))
                        {
                            progress_text.Text = "Item Downloaded";
                            progress_text.IsVisible = true;
                            b.IsVisible = false;
                        }
                    }
                }
            }
        }
    }
}
