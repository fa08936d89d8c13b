using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace mibelia.Views
{

    public partial class SnakeView : UserControl
    {
        /// <summary>
        /// Cross edge length in unzoomed image pixels. CalculatePolygon multiplies it by
        /// Zoom.Value, so at zoom 2 a cross spans 30 pixels on screen.
        /// </summary>
        private int CROSS_SIZE = 15;

        private Brush _normalBrush = Brushes.Blue;
        private Brush _activeBrush = Brushes.Red;

        /// <summary>
        /// Index into Snake.Points of the corner drawn with the active brush. DrawPolygon and
        /// CalculatePolygon throw unless it lies in 0..Count-1.
        /// </summary>
        private int _currentPoint;
        /// <summary>
        /// The lines currently in GridSV. DrawPolygon removes exactly these before adding new ones,
        /// so lines added under any other reference would stay on screen.
        /// </summary>
        private Collection<Line> _currentPolygon = new Collection<Line>();

        /// <summary>
        /// Viewport centre as a fraction of the scroll extent. For example, offset 100, viewport
        /// 200 and extent 1000 give 0.2. It is read back when the extent changes, so zooming keeps
        /// the same centre.
        /// </summary>
        private double _RelScrollX;
        private double _RelScrollY;

        /// <summary>
        ///    Tracking of the mouse movements
        /// </summary>
        private Point _oldMousePos;
        /// <summary>
        /// Captured when the middle-button drag starts, so the zoom rate stays fixed for the whole
        /// drag.
        /// </summary>
        private double _imageHeight;

        #region DEBUG

        /// <summary>
        ///     appends a text to the debug textbox
        /// </summary>
        /// <param name="text"></param>

        private void _appendLogText(string text)
        {
            //get the textbox instance, and check if it is valid
            if (textBoxLog == null) return;

            // check if the textbox already has text
            if (textBoxLog.Text == null) return;

            //append a new text entry to the textbox
            try
            {
                // Exceptions here are swallowed, so logging from a catch block never throws again.
                textBoxLog.Text += text;
            }
            catch {}
        }
        #endregion
        #region Convex hull helper functions

        /// <summary>
        ///     normalize point on circle
        /// </summary>
        /// <param name="p">point to normalize</param>
        /// <returns>normalized point</returns>

        private Point Normalize(Point p)
        {

            // Scales the vector to length 1, e.g. (3,4) gives (0.6,0.8). A zero vector gives NaN
            // coordinates.
            return new Point(p.X / DistanceBetween(p, new Point(0, 0)), p.Y / DistanceBetween(p, new Point(0, 0)));
        }

        /// <summary>
        /// Calculates the cosine of the angle between two vectors
        /// </summary>
        /// <param name="p1">first point</param>
        /// <param name="p2">second point</param>
        /// <returns></returns>

        private double CosineBetween(Point p1, Point p2)
        {
            Point point1 = Normalize(p1);
            Point point2 = Normalize(p2);

            // The dot product of the unit vectors, which is the cosine of the angle in [-1, 1] and
            // not the angle itself. (1,0) and (0,1) give 0.
            return (point1.X * point2.X) + (point1.Y * point2.Y);
        }

        /// <summary>
        /// calculates the distance between two points
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="P2"></param>
        /// <returns></returns>

        private double DistanceBetween(Point p1, Point P2)
        {
            return Math.Sqrt(Math.Pow(p1.X - P2.X, 2) + Math.Pow(p1.Y - P2.Y, 2));
        }

        // transforms a point to the display resolution

        private Point TransformPoint(Point p)
        {
            // Checked because the zoom value is also used as a divisor elsewhere.
            if (Zoom.Value == 0)
            {
                throw new ArgumentException("CalculateLineCross: Zoom.Value == 0", "Zoom.Value");
            }
            
            // From image pixels to zoomed layout units, e.g. (100,50) at zoom 1.5 gives (150,75).
            return new Point(p.X * Zoom.Value, p.Y * Zoom.Value);
        }

        /// <summary>
        /// Find a point is clockwise (-1), counterclockwise (1) or colinear (0) to the line p1-->p2
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p"></param>
        /// <returns></returns>

        private int Orientation(Point p1, Point p2, Point p)
        {
            if (p1 == p2)
            {
                throw new ArgumentException(
                    "Orientation: line p1-->p2 required but p1 == p2", "p1==p2");
            }
                        
            // The z component of the cross product. With p1 (0,0), p2 (10,0) and p (0,10) it is
            // 100, so the result is -1. In WPF the Y axis points down.
            var cross = ((p2.X - p1.X) * (p.Y - p1.Y)) - ((p.X - p1.X) * (p2.Y - p1.Y));

            if (cross > 0)
            {
                return -1;
            }
            if (cross < 0)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        ///     calculates the points of the convex hull with the Gift wrapping algorithm
        /// </summary>
        /// <param name="points">list of points</param>
        /// <returns>convex collection of points</returns>

        private PointCollection CalculateConvexHull(List<Point> points)
        {
            // the return variable
            var convexHull = new PointCollection();

            if (points == null)
            {
                throw new ArgumentException("CalculateConvexHull: point set required", "points");
            }

            if (points.Count < 3)
            {
                throw new ArgumentException("CalculateConvexHull: at least 3 points required", "points");
            }

            // The leftmost point always lies on the hull, so the wrap starts there. On ties, the
            // first such point in the list wins.
            var start = points.Where(p => p.X == points.Min(min => min.X)).First();
            Point nextPoint;

            // Each pass adds one hull vertex. The loop ends when the wrap returns to the first
            // vertex, so the hull starts at the leftmost point.
            do
            {
                convexHull.Add(start);

                //calculate the next best convex hull connection in a hugh O(n^2 K) K is the number of points of the hull
                //its just a raw calculation and several optimizing actions are needed
 
                nextPoint = points[0];

                for (var i = 1; i < points.Count; i++)
                {
                    // The candidate is replaced while it is still the start point, or when
                    // points[i] gives Orientation > 0 for the edge start-->candidate. Collinear
                    // points never replace it.
                    if (start == nextPoint || Orientation(start, nextPoint, points[i]) > 0)
                    {
                        nextPoint = points[i];
                    }
                }

                start = nextPoint;

            } while (nextPoint != convexHull[0]);

            return convexHull;
        }
        #endregion
        #region Graphical functions

        /// <summary>
        /// Find the closest point to the mouse click
        /// </summary>
        /// <param name="points"></param>
        /// <param name="point">mouse point</param>
        /// <returns>closest points</returns>

        private int FindClosestPointIdx(PointCollection points, Point point)
        {
            if (points == null)
            {
                throw new ArgumentException("FindClosestPointIdx:  point set required", "points");
            }

            // An empty collection returns 0. Because the comparison is strict, the first of
            // several equally close points is kept.
            var closestPointIdx = 0;
            Double minDist = Double.MaxValue;

            for (var i = 0; i < points.Count; i++)
            {
                var dist = DistanceBetween(points[i], point);

                if (dist < minDist)
                {
                    closestPointIdx = i;
                    minDist = dist;  
                }
            }
            return closestPointIdx;
        }

        /// <summary>
        ///     adjust the point nearest to the mouse point and calculate the new convex hull
        /// </summary>
        /// <param name="oldQuad">collection of 4 points representing the quad</param>
        /// <param name="mousePoint">mous coordinates</param>
        /// <returns>adjusted quad</returns>

        private PointCollection AdjustQuad(PointCollection oldQuad, Point mousePoint)
        {
            var newQuad = new PointCollection();

            if (oldQuad == null)
            {
                throw new ArgumentException("AdjustQuad: oldQuad == null", "oldQuad");
            }

            if (oldQuad.Count != 4)
            {
                throw new ArgumentException("AdjustQuad: 4 points required", "oldQuad");
            }

            try
            {
                // find the closest point and replace it with the new mouse point
                var closestPointIdx = FindClosestPointIdx(oldQuad, mousePoint);

                // Moves the corner in a copy, so oldQuad is still the unchanged quad when it is
                // returned below.
                var movedQuad = oldQuad.ToList();
                movedQuad[closestPointIdx] = mousePoint;

                // conclude new quad with convex hull
                newQuad = CalculateConvexHull(movedQuad);

               // check if the number of corners really have been adjusted, otherwise ignore adjustiment
               if (newQuad.Count == 4)
                {
                    // The hull has only 3 corners when the new point lands inside the triangle of
                    // the other three. In that case the rebuilt quad is discarded.
                    return newQuad;
                }    
            }
            catch (Exception e)
            {
                _appendLogText(string.Format("AdjustQuad: Exception: {0}", e.Message));
                // Logged, then rethrown. The handlers calling up the chain log it again.
                throw;
            }
            return oldQuad;
        }

        /// <summary>
        ///    Render a cross on the grid
        /// </summary>
        /// <param name="p">center point</param>
        /// <param name="crossSize"></param>
        /// <param name="brush"></param>

        private Collection<Line> CalculateLineCross(Point p, double crossSize, Brush brush)
        {
            
            if (brush == null)
            { 
                throw new ArgumentException("CalculateLineCross: Brush brush required", "brush");
            }
            
            // Only zero is rejected. A negative size mirrors the cross.
            if (crossSize == 0)
            { 
                throw new ArgumentException(
                    "CalculateLineCross: crossSize == 0", "crossSize");
            }

            var crossLines = new Collection<Line>();
            
            // Top-left of the cross box. Centre (50,50) with size 15 spans (42.5,42.5) to
            // (57.5,57.5).
            var StartPoint = new Point(p.X - crossSize / 2, p.Y - crossSize / 2);
            var EndPoint = new Point(StartPoint.X + crossSize, StartPoint.Y + crossSize);

            var line1 = new Line();
            var line2 = new Line();

            line1.Stroke = line2.Stroke = brush; 

            line1.StrokeThickness = line2.StrokeThickness = 1;

            line1.X1 = StartPoint.X;
            line1.X2 = EndPoint.X;

            line1.Y1 = StartPoint.Y;
            line1.Y2 = EndPoint.Y;

            // The second diagonal, from top-right to bottom-left.
            line2.X1 = StartPoint.X + crossSize;
            line2.X2 = StartPoint.X;

            line2.Y1 = StartPoint.Y;
            line2.Y2 = EndPoint.Y;

            crossLines.Add(line1);
            crossLines.Add(line2);

            return crossLines;
        }
        #endregion

        private Collection<Line> CalculatePolygon(
            PointCollection points, int currentPoint, System.Windows.Media.Brush normalBrush, System.Windows.Media.Brush currentBrush)
        {
            if (points == null || points.Count < 4)
            {
                throw new ArgumentException("CalculatePolygon: at least 4 points required", "points");
            }

            if (normalBrush == null)
            {
                throw new ArgumentException("CalculatePolygon: Brush required", "normalBrush");
            }

            if (currentBrush == null)
            {
                throw new ArgumentException("CalculatePolygon: Brush required", "currentBrush");
            }
            if (currentPoint < 0 || currentPoint >= points.Count)
            {
                throw new ArgumentException("CalculatePolygon: currentPoint out of range", "currentPoint");
            }

            //Points are layed out in clock wise order to ease the angle calculation equations

            var pointsLayout = new PointCollection();

            // transform each point to current display
            foreach (Point p in points)
            {
                pointsLayout.Add(TransformPoint(p));
            }

            // Scaled with the zoom so the cross keeps the same size relative to the image.
            var crossSize = CROSS_SIZE * Zoom.Value;

            // render a cross at each calculated point

            Collection<Line> lines = new Collection<Line>();

            foreach (Point point in pointsLayout)
            {
                Collection<Line> newLines;

                // Compared by value, so corners that coincide with the active one are also drawn
                // active.
                if (point == pointsLayout[currentPoint])
                {
                    newLines = CalculateLineCross(point, crossSize, currentBrush);
                }
                else
                {
                    newLines = CalculateLineCross(point, crossSize, normalBrush);
                }

                foreach (Line line in newLines)
                {
                    lines.Add(line);    
                }
                
                newLines.Clear();
            }

            // calculate the lines of the polygon

            var gap = 1.5 * crossSize;

            // Each edge is shortened by gap = 1.5 crosses at both ends so it stops short of the
            // crosses. With crossSize 15, gap is 22.5.
            for (var i = 0; i < pointsLayout.Count; i++)
            {
                Line line = new Line();

                line.Stroke = Brushes.LightSkyBlue;
                line.StrokeThickness = 1;

                var point = pointsLayout[i];
                Point nextPoint;
                if (i < pointsLayout.Count - 1)
                {
                    nextPoint = pointsLayout[i + 1];
                }
                else
                {
                    // The last edge wraps to the first point and closes the quad.
                    nextPoint = pointsLayout[0];
                }

                Point pointVector = new Point((nextPoint.X - point.X), (nextPoint.Y - point.Y));

                var pointRef1 = new Point(1, 0);
                var pointRef2 = new Point(0, 1);

                // cosRef1 and cosRef2 are the x and y parts of the unit edge direction. The edge
                // (0,0)->(100,0) with gap 22.5 is drawn from (22.5,0) to (77.5,0). A zero-length
                // edge gives NaN ends.
                double cosRef1 = CosineBetween(pointRef1, pointVector);
                double cosRef2 = CosineBetween(pointVector, pointRef2);

                line.X1 = point.X + cosRef1 * gap;
                line.Y1 = point.Y + cosRef2 * gap;

                line.X2 = nextPoint.X - cosRef1 * gap;
                line.Y2 = nextPoint.Y - cosRef2 * gap;

                lines.Add(line);
            }

            // through polygon with cross points away
            return lines;
        }
        private void DrawPolygon(Grid grid, PointCollection points, int currentPoint, Brush normalBrush, Brush currentBrush)
        {
            if (grid == null)
            {
                throw new ArgumentException("DrawPolygon: grid to render to required", "grid");
            }

            if (points == null || points.Count < 4)
            {
                throw new ArgumentException("DrawPolygon: at least 4 points required", "points");
            }

            if (normalBrush == null)
            {
                throw new ArgumentException("DrawPolygon: Brush required", "normalBrush");
            }

            if (currentBrush == null)
            {
                throw new ArgumentException("DrawPolygon: Brush required", "currentBrush");
            }
            if (currentPoint < 0 || currentPoint >= points.Count)
            {
                throw new ArgumentException("DrawPolygon: currentPoint out of range", "currentPoint");
            }
            try
            {
                // delete old polygon
                foreach (Line line in _currentPolygon)
                {
                    grid.Children.Remove(line);
                }
                // The old lines are gone from the grid before the new ones are calculated. If the
                // calculation throws, no polygon is shown.
                _currentPolygon.Clear();

                _currentPolygon = CalculatePolygon(points, currentPoint, normalBrush, currentBrush);

                // Draw lines
                foreach (Line line in _currentPolygon)
                {
                    // Drawn into GridSV on top of the image, in zoomed layout units that match
                    // TransformPoint.
                    grid.Children.Add(line);    
                }
                
            }
            catch (Exception e)
            {
                _appendLogText(string.Format("DrawPolygon: Exception: {0}", e.Message));
                throw;
            }
        }
        private void ManipulatePolygon(System.Windows.Input.MouseEventArgs e)
        {
            // Relative to ZoomableImage, whose own LayoutTransform is excluded, so the point is in
            // unzoomed image pixels.
            Point mousePoint = e.GetPosition(ZoomableImage);

            // Snake is a collapsed Polyline that serves only as storage for the four corners, in
            // image pixels. Its initial square comes from the XAML.
            Snake.Points = AdjustQuad(Snake.Points, mousePoint);

            // Recomputed because the hull reorders the corners from the leftmost one, so the old
            // index may now name another corner.
            _currentPoint = FindClosestPointIdx(Snake.Points, mousePoint);

            DrawPolygon(GridSV, Snake.Points, _currentPoint, _normalBrush, _activeBrush);

            TBMouseCoords.Text = string.Format("Click Coordinates: [{0} ; {1}] Current: {2}", Math.Round(mousePoint.X), Math.Round(mousePoint.Y), _currentPoint);
        }
        #region Event handlers

        /// <summary>
        ///     Event handler for Scrolling event of the image container
        /// </summary>

        private void OnScollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {

                // A changed extent means the zoom changed: restore the saved relative centre. Rel
                // 0.2, extent 2000 and viewport 200 give offset 300. Otherwise the user scrolled,
                // and the new centre is recorded.
                if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
                {
                    ScrollViewer scrollInfo = (ScrollViewer)sender;

                    // Resize
                    
                    scrollInfo.ScrollToHorizontalOffset(Math.Max(_RelScrollX * e.ExtentWidth - 0.5 * e.ViewportWidth, 0));
                    scrollInfo.ScrollToVerticalOffset(Math.Max(_RelScrollY * e.ExtentHeight - 0.5 * e.ViewportHeight, 0));
                    
                }
                else
                {
                    if (e.ExtentWidth > 0)
                    {
                        _RelScrollX = (e.HorizontalOffset + 0.5 * e.ViewportWidth) / e.ExtentWidth;
                    }
                    if (e.ExtentHeight > 0)
                    {
                        _RelScrollY = (e.VerticalOffset + 0.5 * e.ViewportHeight) / e.ExtentHeight;
                    }

                }

                // Guards the divisions by the zoom value below.
                if (Zoom.Value == 0)
                {
                    Zoom.Value = 1;
                }


                // Rectangle visual width has to depend on the zoom
                // if scrolling window is smaller than overall image
                var width = ScrollViewer_ZommableImage.ViewportWidth / Zoom.Value;
                // The viewport size in unzoomed image pixels, which are the overview canvas units.
                // A 400-pixel viewport at zoom 2 gives 200.
                var height = ScrollViewer_ZommableImage.ViewportHeight / Zoom.Value;

                // lock the scrolling rectange inside the overall image

                if (width > CanvOverallImage.ActualWidth)
                {
                    width = CanvOverallImage.ActualWidth;
                }
                HRect.Width = width;

                if (height > CanvOverallImage.ActualHeight)
                {
                    height = CanvOverallImage.ActualHeight;
                }
                HRect.Height = height;

                HRect.Width = width;


                // handle change of scroll window

                HRect.RenderTransform = new TranslateTransform(
                    ScrollViewer_ZommableImage.ContentHorizontalOffset / Zoom.Value,
                    ScrollViewer_ZommableImage.ContentVerticalOffset / Zoom.Value);

            }
            catch (Exception exc)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", exc.Message));
            }
        }

        /// <summary>
        ///     Event handler for MouseMove event of the rendering window
        /// </summary>

        private void OnOverallImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var mousePoint = e.GetPosition(CanvOverallImage);

                // Converts the canvas position, in image pixels, to an offset in the zoomed
                // content. This also runs on the first left click.
                // HRect is in image pixels too, so its half is zoomed like the point.
                ScrollViewer_ZommableImage.ScrollToHorizontalOffset((mousePoint.X - (HRect.Width / 2)) * Zoom.Value);
                ScrollViewer_ZommableImage.ScrollToVerticalOffset((mousePoint.Y - (HRect.Height / 2)) * Zoom.Value);
            }
        }

        /// <summary>
        ///     Event handler for MouseMove event of the image container
        /// </summary>

        private void OnZoomableImage_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    ManipulatePolygon(e);
                }

                if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    // Measured against tabControl rather than the image, because the image moves
                    // and scales while zooming.
                    Point newMousePos = e.GetPosition(tabControl);

                    // Zoom By Dragging uses vertical movement instead of horizontal movement
                    double vMovement = newMousePos.Y - _oldMousePos.Y;

                    TBMouseCoords.Text = String.Format("_imageHeight: {0} ; vMovement: {1} ; Zoom Min: {2} Max: {3} Val: {4}",
                        _imageHeight, vMovement, Zoom.Minimum, Zoom.Maximum, Zoom.Value);

                    // A proportional step. With height 499 at zoom 2, moving 50 pixels down adds
                    // 0.2. The +1 avoids dividing by zero, and the slider clamps the result to its
                    // range.
                    Zoom.Value += ((vMovement / (_imageHeight + 1)) * Zoom.Value);

                    // Updated on every move so each step uses only the movement since the last
                    // one.
                    _oldMousePos = newMousePos;
                }
            }

            catch (Exception exc)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", exc.Message));
            }
        }

        /// <summary>
        ///     Event handler for MouseDown event of the image container
        /// </summary>

        private void OnZoomableImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(e.LeftButton == MouseButtonState.Pressed)
                {
                    ManipulatePolygon(e);
                }

                if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    _oldMousePos = e.GetPosition(tabControl);
                    // Mouse events then go to the image and bubble to GridSV's handlers while the
                    // button is held.
                    ZoomableImage.CaptureMouse();

                    _imageHeight = ScrollViewer_ZommableImage.ActualHeight;
                }

            }
            catch (Exception exc)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", exc.Message));
            }
        }

        /// <summary>
        ///    Event handler for MouseUp event
        /// </summary>

        private void OnZoomableImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Capture is kept while the middle button is still held.
                if (e.MiddleButton != MouseButtonState.Pressed)
                    ZoomableImage.ReleaseMouseCapture();
            }
            catch (Exception exc)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", exc.Message));
            }
        }

        /// <summary>
        ///    Event handler for MouseLeave event
        /// </summary>

        private void OnZoomableImage_MouseLeave(object sender, MouseEventArgs e)
        {
            ZoomableImage.ReleaseMouseCapture();
        }

        /// <summary>
        ///     Event handler for resizing the image canvas on resize
        /// </summary>

        private void OnScrollViewer_ZommableImageLayoutUpdated(
            object sender, EventArgs e)
        {
            try
            {
                // The smaller of the two ratios is the zoom at which the whole image fits.
                // Viewport 800x600 with image 1600x900 gives 0.5. This becomes the slider minimum.
                // Without a Source the catch sets the minimum to 0.1.
                var widthRatio = ScrollViewer_ZommableImage.ActualWidth / ZoomableImage.Source.Width;
                var heightRatio = ScrollViewer_ZommableImage.ActualHeight / ZoomableImage.Source.Height;

                var zoomValue = widthRatio;

                if (zoomValue > heightRatio)
                {
                    zoomValue = heightRatio;
                }

                if (Zoom.Value < zoomValue)
                {
                    Zoom.Value = zoomValue;
                }

                Zoom.Minimum = zoomValue;
            }
            catch
            {
                Zoom.Minimum = 0.1;
            }
        }

        /// <summary>
        ///     Event handler for zoom value change
        /// </summary>

        private void OnZoomValueChanged(
            object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Redrawn so the crosses and edges follow the new scale.
                DrawPolygon(GridSV, Snake.Points, _currentPoint, _normalBrush, _activeBrush);
            }
            catch (Exception exc)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", exc.Message));
            }
        }
        #endregion

        private void OnLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Start label makes corner 0 the active one.
            _currentPoint = 0;
            DrawPolygon(GridSV, Snake.Points, _currentPoint, _normalBrush, _activeBrush);
        }

        private void buttonTextBoxLogClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxLog.Text = string.Empty;
            }
            catch
            {}
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox) sender;

            // Keeps the newest log entry visible.
            textBox.ScrollToEnd();
        }

        private void OnButtonCornerAdjClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var senderButton = (Button) sender;

                // Point is a struct, so this is a copy. The write-back below is required.
                var corner = Snake.Points[_currentPoint];

                if (senderButton == buttonUp)
                {
                    corner.Y--;
                }
                if (senderButton == buttonDown)
                {
                    corner.Y++;
                }
                if (senderButton == buttonLeft)
                {
                    corner.X--;
                }
                if (senderButton == buttonRight)
                {
                    corner.X++;
                }

                // Nudging moves the corner by one image pixel and does not rebuild the hull, so
                // the corner order is left as it is.
                Snake.Points[_currentPoint] = corner;

                DrawPolygon(
                    GridSV, Snake.Points, _currentPoint,
                    _normalBrush,
                    _activeBrush);
            }
            catch (Exception exc)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", exc.Message));
            }
        }

        public SnakeView()
        {
            InitializeComponent();
        }
    }
}
