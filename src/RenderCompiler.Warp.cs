/*
 * Builds the per-layer placement step. The content is padded onto a transparent canvas large
 * enough to hold it. The perspective filter, in destination mode, then maps the padded frame's
 * four corners to points computed from position, zoom and rotation. Those points are constants, or
 * per-frame expressions when any value is keyframed. Any padding is cropped back to the canvas,
 * and a bottom layer is flattened over opaque black.
 */
using System.Collections.Immutable;

namespace EVRARO.Editing;

public sealed partial class RenderCompiler
{
    private sealed partial class Session
    {
        /// <summary>Rounds a dimension up to a multiple of 4.</summary>
        private static int Up4(int value) => (value + 3) / 4 * 4;

        /// <summary>Places, scales and rotates a layer on the canvas with a perspective map of its padded
        /// corners; animated values are evaluated per frame. A bottom layer is laid over an opaque
        /// canvas.</summary>
        private string Warp(
            string content,
            int contentW,
            int contentH,
            double unitW,
            double unitH,
            Shape keyX,
            Shape keyY,
            Shape zoom,
            Shape rotation,
            long offset,
            long length,
            bool bottom)
        {
            // The padded size is at least the canvas, and grows by the content's overshoot plus 4,
            // rounded up to a multiple of 4. For example, width 1920 and contentW 2000 give 84, so
            // padW is 2004.
            var padW = width + Up4(Math.Max(0, contentW + 4 - width));
            var padH = height + Up4(Math.Max(0, contentH + 4 - height));
            var padX = Conform.Even((padW - contentW) / 2.0);
            var padY = Conform.Even((padH - contentH) / 2.0);
            // Half the growth, which is 42 in that example. The final crop uses this same offset,
            // so the canvas area stays centred.
            var offsetX = (padW - width) / 2;
            var offsetY = (padH - height) / 2;
            var anchorX = padX + (contentW / 2.0);
            var anchorY = padY + (contentH / 2.0);
            var animated = keyX.Animated || keyY.Animated || zoom.Animated || rotation.Animated;
            var frame = KeyframeExpression.FromCount("in", offset, 1);

            string Value(Shape shape) => shape.Animated ? KeyframeExpression.Build(shape.Keys, frame) : N(shape.Constant);

            // Positions are in sequence units and scaled to the canvas by sx and sy. Y is
            // subtracted, so a positive value moves the layer up; the 0.5 offsets treat
            // coordinates as pixel centres.
            var centerX = keyX.Animated
                ? $"{N(offsetX + width / 2.0 - 0.5)}+({Value(keyX)})*{N(sx)}"
                : N(offsetX + width / 2.0 + keyX.Constant * sx - 0.5);
            var centerY = keyY.Animated
                ? $"{N(offsetY + height / 2.0 - 0.5)}-({Value(keyY)})*{N(sy)}"
                : N(offsetY + height / 2.0 - keyY.Constant * sy - 0.5);

            var setup = "";
            string scaleX, scaleY;
            if (zoom.Animated)
            {
                // An animated zoom or rotation is stored in registers 1 and 0 by the setup prefix.
                // That prefix is repeated at the start of every corner expression, so each
                // expression can read them with ld.
                setup += "st(1," + Value(zoom) + ");";
                scaleX = "ld(1)*" + N(unitW / contentW);
                scaleY = "ld(1)*" + N(unitH / contentH);
            }
            else
            {
                scaleX = N(zoom.Constant * unitW / contentW);
                scaleY = N(zoom.Constant * unitH / contentH);
            }

            string cos, sin;
            if (rotation.Animated)
            {
                setup += "st(0,(" + Value(rotation) + ")*PI/180);";
                cos = "cos(ld(0))";
                sin = "sin(ld(0))";
            }
            else
            {
                var radians = rotation.Constant * Math.PI / 180.0;
                cos = N(Math.Cos(radians));
                sin = N(Math.Sin(radians));
            }

            var corners = new List<string>();
            (double X, double Y)[] points = [(0, 0), (padW, 0), (0, padH), (padW, padH)];
            for (var i = 0; i < points.Length; i++)
            {
                // Each corner is taken relative to the content's centre, scaled per axis, rotated
                // by the angle and moved to the layer centre.
                var dx = points[i].X - anchorX + 0.5;
                var dy = points[i].Y - anchorY + 0.5;
                var cornerX = $"{setup}{centerX}+{scaleX}*({N(dx)})*{cos}-{scaleY}*({N(dy)})*{sin}";
                var cornerY = $"{setup}{centerY}+{scaleX}*({N(dx)})*{sin}+{scaleY}*({N(dy)})*{cos}";
                corners.Add($"x{i}={FilterGraph.Expr(cornerX)}");
                corners.Add($"y{i}={FilterGraph.Expr(cornerY)}");
            }

            var filter = $"pad={padW}:{padH}:{padX}:{padY}:color=black@0," +
                $"perspective={string.Join(":", corners)}:sense=destination:eval={(animated ? "frame" : "init")}:interpolation=linear";
            if (padW != width || padH != height)
                filter += $",crop={width}:{height}:{offsetX}:{offsetY}";
            var warped = graph.Chain(content, filter, graph.Label("w"));
            if (!bottom)
                return warped;
            return graph.Chain([Canvas(length, true), warped], "overlay=x=0:y=0:format=yuv420", graph.Label("p"));
        }
    }
}
