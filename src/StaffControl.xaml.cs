/*
 * Draws a five-line staff and a glyph onto StaffCanvas, rebuilding everything on each resize.
 * Vertical positions come from GetY as fractions of ActualHeight, and Treble picks the glyph text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Glissando
{
    /// <summary>
    /// Interaction logic for StaffControl.xaml
    /// </summary>
    public partial class StaffControl : UserControl
    {
        public bool Treble { get; set; }

        public StaffControl()
        {
            InitializeComponent();
            // Every drawn size is proportional to the control's size, so each resize redraws.
            SizeChanged += StaffControl_SizeChanged;
        }

        private void StaffControl_SizeChanged( object sender, SizeChangedEventArgs e )
        {
            CreateStaff();
        }

        /// <summary>
        /// Position 0 maps to a quarter of the height and 4 to three quarters; at height 200,
        /// position 2 gives 200 * 0.5 = 100.
        /// </summary>
        private double GetY( double line )
        {
            return ActualHeight * ( line * 0.5 / 4 + 0.25 );
        }

        private void CreateStaff()
        {
            StaffCanvas.Children.Clear();

            // Before layout gives a height, the canvas stays empty.
            if ( ActualHeight == 0 )
                return;

            // don't get confused, this is y

            for ( int i = 0; i < 5; ++i )
            {
                var line = new Line();
                line.X1 = 0;
                line.Y1 = GetY( i );
                line.X2 = ActualWidth;
                line.Y2 = line.Y1;
                line.StrokeThickness = ActualHeight * 0.01;
                line.Stroke = Foreground;
                line.SnapsToDevicePixels = true;
                StaffCanvas.Children.Add( line );
            }

            var symbol = new TextBlock { Text = ":", FontFamily = new FontFamily( "MetDemo" ), FontSize = ActualHeight * .52 };
            symbol.Text = Treble ? ":" : "$";
            symbol.Foreground = Foreground;
            Canvas.SetLeft( symbol, 10 );
            // At height 200 this bottom offset is 200 * (0.25 - 0.21875) = 6.25.
            Canvas.SetBottom( symbol, GetY( -1.75) );
            symbol.VerticalAlignment = VerticalAlignment.Bottom;
            StaffCanvas.Children.Add( symbol );
        }
    }
}
