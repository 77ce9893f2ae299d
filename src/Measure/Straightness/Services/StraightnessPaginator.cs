/*
 * Paginates for WPF printing by building each page as a StackPanel that holds a labelled canvas,
 * an image and a 3×3 text grid. GetPage lays that panel out by hand and paints it through a
 * VisualBrush into a DrawingVisual. The data list sets the page count at two items per page. Page
 * size is fixed at construction.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Talrovel.Measure.Straightness.Services
{
    public class StraightnessPaginator : DocumentPaginator
    {
        /// <summary>
        /// The page width and height are set once, and the PageSize setter discards any assignment,
        /// so every page keeps these dimensions.
        /// </summary>
        private readonly double _pageWidth;
        private readonly double _pageHeight;
        /// <summary>
        /// Stored by reference, so adding or removing items later changes PageCount.
        /// </summary>
        private readonly List<object> _data;

        public StraightnessPaginator(List<object> data, double pageWidth, double pageHeight)
        {
            _data = data;
            _pageWidth = pageWidth;
            _pageHeight = pageHeight;
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // The DrawingContext closes when the using block exits, after the DocumentPage is
            // built, and closing it commits the drawing to this visual.
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {

                // The panel is never placed in a window's visual tree, so it gets no automatic
                // layout pass.
                StackPanel stackPanel = new StackPanel
                {
                    Width = _pageWidth,
                    Height = _pageHeight,
                    Margin = new Thickness(10)
                };

                // Add Canvas
                Canvas canvas = CreateCanvasForPage(pageNumber);
                stackPanel.Children.Add(canvas);

                // Add Image
                Image image = new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("../../Assets/Images/msgbox_question.jpg", System.UriKind.Relative)),
                    Width = 200,
                    Height = 100
                };
                stackPanel.Children.Add(image);

                // Add Grid from 2D array
                Grid grid = CreateGridFrom2DArray(pageNumber);
                stackPanel.Children.Add(grid);

                // Measure and Arrange must run by hand here; without them RenderSize stays zero
                // and the rectangle drawn below would be empty.
                stackPanel.Measure(new Size(_pageWidth, _pageHeight));
                stackPanel.Arrange(new Rect(new Point(0, 0), stackPanel.DesiredSize));
                stackPanel.UpdateLayout();





                // Draw the StackPanel using VisualBrush
                dc.DrawRectangle(new VisualBrush(stackPanel), null, new Rect(new Point(0, 0), stackPanel.RenderSize));
                // The page size, bleed box and content box all cover the full page rectangle.
                return new DocumentPage(drawingVisual, new Size(_pageWidth, _pageHeight), new Rect(0, 0, _pageWidth, _pageHeight), new Rect(0, 0, _pageWidth, _pageHeight));
            }
        }

        /// <summary>
        /// Always true because the count comes directly from the list size, with no layout pass
        /// needed.
        /// </summary>
        public override bool IsPageCountValid => true;

        /// <summary>
        /// Two items per page, rounded up by integer division: 5 items give (5+1)/2 = 3 pages, and
        /// 0 items give 0 pages.
        /// </summary>
        public override int PageCount => (_data.Count + 1) / 2;

        public override Size PageSize
        {
            get => new Size(_pageWidth, _pageHeight);
            // Assignments are ignored, so callers cannot resize pages.
            set { }
        }

        public override IDocumentPaginatorSource Source => null;

        private Canvas CreateCanvasForPage(int pageNumber)
        {
            // The canvas is the full page width and a fixed 300 units tall.
            Canvas canvas = new Canvas { Width = _pageWidth, Height = 300 };
            canvas.Background = System.Windows.Media.Brushes.LightGray;

            // Example of placing text or shapes on the canvas
            TextBlock textBlock = new TextBlock
            {
                Text = $"Page {pageNumber + 1}",
                FontSize = 24
            };
            // pageNumber is zero-based, so page 0 is labelled "Page 1"; the label sits 20 units in
            // from the canvas's top-left corner.
            Canvas.SetLeft(textBlock, 20);
            Canvas.SetTop(textBlock, 20);
            canvas.Children.Add(textBlock);

            return canvas;
        }

        // Creates a Grid from a 2D array
        private static Grid CreateGridFrom2DArray(int pageNumber)
        {
            // Example 2D array
            string[,] data2DArray = {
                    { "A1", "B1", "C1" },
                    { "A2", "B2", "C2" },
                    { "A3", "B3", "C3" }
                };
            // Setup Grid
            Grid grid = new Grid
            {
                Margin = new Thickness(10)
            };

            // Define rows and columns dynamically based on the 2D array
            for (int i = 0; i < data2DArray.GetLength(0); i++)
            {
                // One row for each entry in the array's first dimension; default star sizing gives
                // the rows equal shares of the height.
                grid.RowDefinitions.Add(new RowDefinition());
            }
            for (int j = 0; j < data2DArray.GetLength(1); j++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            // Add TextBlocks to Grid
            for (int i = 0; i < data2DArray.GetLength(0); i++)
            {
                for (int j = 0; j < data2DArray.GetLength(1); j++)
                {
                    TextBlock textBlock = new()
                    {
                        Text = data2DArray[i, j],
                        Margin = new Thickness(5),
                    };
                    // The cell at [i, j] goes to row i, column j, so "C2" at [1, 2] lands in the
                    // second row, third column.
                    Grid.SetRow(textBlock, i);
                    Grid.SetColumn(textBlock, j);
                    grid.Children.Add(textBlock);
                }
            }

            return grid;
        }
    }
}
