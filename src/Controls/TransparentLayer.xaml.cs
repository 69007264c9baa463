/*
 * Draws vector overlays by deferring work. Each Draw method adds a drawing action to a queue and
 * invalidates the element. The next OnRender turns every queued action into a DrawingVisual taken
 * from a pool, keeps it as a visual and logical child, and also draws its content into the
 * element's own render output. Shapes build up across renders until Clear removes the children,
 * returns them to the pool and repaints the base visual as transparent. The queue and pool are
 * concurrent collections, while the child list is a plain list used in OnRender and Clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Zalvevan.AiSports.Sensors.WPF;

public class TransparentLayer : FrameworkElement
{
    /// <summary>
    /// Base visual, always enumerated last; Clear repaints it as a transparent rectangle the size
    /// of the control.
    /// </summary>
    private DrawingVisual _visual;
    private List<Visual> _visuals = new List<Visual>();
    private ConcurrentBag<DrawingVisual> _visualPool = new ConcurrentBag<DrawingVisual>();
    private ConcurrentQueue<Action<DrawingContext>> _drawQueue =
        new ConcurrentQueue<Action<DrawingContext>>();

    public TransparentLayer()
    {
        _visual = new DrawingVisual();
        base.AddVisualChild(_visual);
        base.AddLogicalChild(_visual);
    }

    // 批量处理队列中的绘制操作
    private void ProcessDrawQueue()
    {
        while (_drawQueue.TryDequeue(out var action))
        {
            // A pooled visual loses its old content, because RenderOpen starts a new drawing.
            var visual = GetVisualFromPool();

            using (var dc = visual.RenderOpen())
            {
                action(dc);
            }

            _visuals.Add(visual);
            base.AddVisualChild(visual);
            base.AddLogicalChild(visual);
        }
    }

    private DrawingVisual GetVisualFromPool()
    {
        if (_visualPool.TryTake(out var visual)) return visual;
        return new DrawingVisual();
    }

    private void ReturnVisualToPool(DrawingVisual visual)
    {
        if (visual != null)
        {
            _visualPool.Add(visual);
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        ProcessDrawQueue();
        foreach (var visual in _visuals)
        {
            if (visual is DrawingVisual drawingVisual)
            {
                drawingContext.DrawDrawing(drawingVisual.Drawing);
            }
        }
    }

    protected override int VisualChildrenCount
    {
        // One child per drawn shape plus the base visual; three shapes give four children.
        get { return _visuals.Count + 1; }
    }

    protected override Visual GetVisualChild(int index)
    {
        // Shapes occupy indices 0 to Count-1 in drawing order, and the base visual sits at index
        // Count.
        if (index < _visuals.Count)
            return _visuals[index];

        if (index == _visuals.Count)
            return _visual;

        throw new ArgumentOutOfRangeException();
    }


    public void Clear()
    {
        foreach (var visual in _visuals)
        {
            this.RemoveVisualChild(visual);
            this.RemoveLogicalChild(visual);
            // Returned visuals are reused by the next ProcessDrawQueue instead of allocating new
            // ones.
            ReturnVisualToPool(visual as DrawingVisual);
        }

        _visuals.Clear();

        using (var dc = _visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Transparent, null,
                new Rect(0, 0, this.ActualWidth, this.ActualHeight));
        }
    }

    public void DrawCircle(Point center, double radius, Brush brush)
    {
        _drawQueue.Enqueue(dc => dc.DrawEllipse(brush, null, center, radius, radius));
        InvalidateVisual();
    }

    public void DrawLine(Point begin, Point end, Brush brush, double thickness)
    {
        _drawQueue.Enqueue(dc =>
        {
            // The pen is created and frozen when the action runs in OnRender, not when DrawLine is
            // called.
            var pen = new Pen(brush, thickness);
            pen.Freeze();
            dc.DrawLine(pen, begin, end);
        });
        InvalidateVisual();
    }

    public void DrawPolyline(Point[] points, Brush brush, double thickness)
    {
        // Fewer than two points cannot form a segment, so the call returns without queuing or
        // invalidating.
        if (points.Length < 2)
            return;

        // The points array is captured by reference, so changes made to it before the next render
        // appear in the drawn line.
        _drawQueue.Enqueue(dc =>
        {
            var pen = new Pen(brush, thickness);
            pen.Freeze();

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Starts an open, unfilled figure at the first point and strokes the remaining
                // points in order; the fill is null, so only the pen draws.
                ctx.BeginFigure(points[0], false, false);
                ctx.PolyLineTo(points.Skip(1).ToList(), true, false);
            }

            geometry.Freeze();

            dc.DrawGeometry(null, pen, geometry);
        });

        InvalidateVisual();
    }
}
