namespace EVRARO.Editing;

public sealed partial class RenderCompiler
{
    private sealed partial class Session
    {
        /// <summary>Composes what the request asks for and hands the graph, its inputs and its schedule out as one job.</summary>
        public FfmpegJob Run()
        {
            (outWidth, outHeight) = (width, height);
            var video = request.Video ? ComposeVideo() : null;
            var audio = request.Audio ? ComposeAudio() : null;
            if (video is null && audio is null)
                throw new ArgumentException("그림도 소리도 요청하지 않았습니다.", nameof(request));
            return new FfmpegJob(inputs, graph.ToString(), video, audio, temps)
            {
                HardwareDecode = request.HardwareDecode,
                Frames = hi - lo,
                Samples = rate.SampleAt(hi, sampleRate) - rate.SampleAt(lo, sampleRate),
                SampleRate = sampleRate,
                Channels = channels,
                Width = outWidth,
                Height = outHeight,
            };
        }

        private string Rate => rate.ToString();

        /// <summary>Frames as stream ticks, worked out by ffmpeg at the stream's own time base.</summary>
        private string ShiftTicks(long frames) => $"round({frames}*{rate.Den}/({rate.Num}*TB))";

        /// <summary>The samples of a slice: its share of the sequence's sample grid, so the pieces of a track add up exactly.</summary>
        private long Samples(Slice slice) => rate.SampleAt(slice.Start + slice.Length, sampleRate) - rate.SampleAt(slice.Start, sampleRate);

        /// <summary>The bottom track's pieces one after another.</summary>
        private string ConcatVideo(List<string> pieces) => pieces.Count == 1
            ? pieces[0]
            : graph.Chain(pieces, $"concat=n={pieces.Count}:v=1:a=0", graph.Label("b"));

        /// <summary>The first frame of a slice in its source, in seconds: a looping source wraps, a still has only one.</summary>
        private decimal SourceSeconds(MediaSource source, long frame)
        {
            if (source.Still) return 0;
            var seconds = (decimal)frame * rate.Den / rate.Num;
            return source.Loops && source.Duration > 0 ? seconds % (decimal)source.Duration : seconds;
        }

        /// <summary>Exactly <paramref name="frames"/> frames from the slice's input, timed from zero at the sequence rate.</summary>
        private string Schedule(int input, long frames)
            => $"[{input}:v]setpts=PTS-STARTPTS,fps={Rate},tpad=stop_mode=clone:stop={frames},trim=end_frame={frames}";

        /// <summary>One video slice as a layer: the source's part decoded, fitted, placed and faded; null when nothing of it shows.</summary>
        private Layer? VideoPiece(VideoClip clip, Slice slice, bool bottom)
        {
            var source = Source(clip.SourceId);
            var length = slice.Length;
            var transform = clip.Transform ?? Transform.Identity;
            Shape ShapeOf(AnimatedValue value)
            {
                var (animated, constant, keys) = KeyframeExpression.Over(value, slice.Offset, slice.Offset + length);
                return new Shape(animated, constant, keys);
            }
            var (x, y, zoom, rotation, opacity) = (ShapeOf(transform.PositionX), ShapeOf(transform.PositionY), ShapeOf(transform.Zoom),
                ShapeOf(transform.Rotation), ShapeOf(transform.Opacity));
            Layer Hidden() => new(Canvas(length, true), 0, 0);
            if (!opacity.Animated && opacity.Constant <= 0)
                return bottom ? Hidden() : null;
            if (Online(source) is not { } path || !source!.HasVideo)
                return new Layer(Offline(length, bottom), 0, 0);

            // The source letterboxed into the sequence frame, on the canvas: what a zoom of 1 covers.
            var (fitW, fitH) = Conform.Fit(source.Width, source.Height, sequence.Width, sequence.Height);
            double unitW = Math.Max(2, fitW * sx), unitH = Math.Max(2, fitH * sy);
            var warp = x.Animated || y.Animated || zoom.Animated || rotation.Animated || rotation.Constant % 360 != 0;
            int contentW, contentH, left = 0, top = 0;
            SourceCrop? crop = null;
            if (warp)
            {
                // Decoded larger when the warp zooms in, so the perspective map does not stretch a small picture.
                var largest = zoom.Animated ? zoom.Keys.Max(k => k.Value) : zoom.Constant;
                var prescale = Math.Clamp(largest, 1, MaxPrescale);
                prescale = Math.Min(prescale, Math.Sqrt(MaxFullScaleArea * width * height / (unitW * unitH)));
                contentW = Math.Max(2, Conform.Even(unitW * Math.Max(1, prescale)));
                contentH = Math.Max(2, Conform.Even(unitH * Math.Max(1, prescale)));
            }
            else
            {
                contentW = Math.Max(2, Conform.Even(unitW * zoom.Constant));
                contentH = Math.Max(2, Conform.Even(unitH * zoom.Constant));
                left = Conform.Even((width - contentW) / 2.0 + x.Constant * sx);
                top = Conform.Even((height - contentH) / 2.0 - y.Constant * sy);
                if (left >= width || top >= height || left + contentW <= 0 || top + contentH <= 0)
                    return bottom ? Hidden() : null;
                crop = VisibleCrop(source.Width, source.Height, contentW, contentH, left, top, width, height);
            }

            var input = AddInput(path, SourceSeconds(source, clip.In + slice.Offset), (decimal)(length + 1) * rate.Den / rate.Num,
                picture: true, source: source);
            var chain = new List<string> { Schedule(input, length), Conform.SourceTags(source) };
            var (scaledW, scaledH) = (contentW, contentH);
            if (crop is { Saves: true })
            {
                chain.Add($"crop={crop.W}:{crop.H}:{crop.X}:{crop.Y}");
                (scaledW, scaledH) = (crop.OutW, crop.OutH);
                (left, top) = (left + crop.OffsetX, top + crop.OffsetY);
            }
            chain.Add($"scale={scaledW}:{scaledH}:flags={ScaleFlags}{Conform.ScaleColor(source, sequence)},setsar=1");

            var effects = new List<string>();
            var probe = new VideoEffectContext(clip, slice.Offset, length, false, rate, sequence, effects);
            var alpha = EffectTable.NeedsAlpha(probe) || opacity.Animated || opacity.Constant < 1 || warp;
            chain.Add(alpha ? "format=yuva420p" : "format=yuv420p");
            EffectTable.Video(new VideoEffectContext(clip, slice.Offset, length, alpha, rate, sequence, chain));
            var content = graph.Source(string.Join(",", chain), graph.Label("c"));

            if (opacity.Animated)
                content = OpacityMask(content, opacity.Keys, slice.Offset, length, scaledW, scaledH);
            else if (opacity.Constant < 1)
                content = graph.Chain(content, $"colorchannelmixer=aa={N(opacity.Constant)}", graph.Label("c"));

            if (warp)
                return new Layer(Warp(content, contentW, contentH, unitW, unitH, x, y, zoom, rotation, slice.Offset, length, bottom), 0, 0);
            if (!bottom)
                return new Layer(content, left, top);
            return new Layer(graph.Chain([Canvas(length, true), content], $"overlay=x={left}:y={top}:format=yuv420", graph.Label("p")), 0, 0);
        }

        /// <summary>The composite made into the output: the region cut out, captions and timecode drawn, sized and tagged.</summary>
        private string Finish(string video)
        {
            var filters = new List<string>();
            var burn = request.Burn;
            int frameW = width, frameH = height;
            double offsetX = 0, offsetY = 0;
            if (burn?.Region is { } region)
            {
                var (cropX, cropY) = (Conform.Even(region.X * sx), Conform.Even(region.Y * sy));
                frameW = Math.Clamp(Conform.Even(region.Width * sx), 2, width - cropX);
                frameH = Math.Clamp(Conform.Even(region.Height * sy), 2, height - cropY);
                filters.Add($"crop={frameW}:{frameH}:{cropX}:{cropY}");
                (offsetX, offsetY) = (-cropX, -cropY);
            }
            if (burn is { Captions: true } && Captions(frameW, frameH, offsetX, offsetY, burn) is { } ass)
                filters.Add("ass=filename=" + FilterGraph.Expr(ass));
            if (burn?.TimecodeFilterAt is { } at)
                filters.Add(at(frameW, frameH, rate.Value, burn.TimecodeOrigin ?? lo));
            else if (burn?.TimecodeFilter is { } timecode)
                filters.Add(timecode(frameW, frameH, rate.Value));
            (outWidth, outHeight) = (burn?.OutputWidth ?? frameW, burn?.OutputHeight ?? frameH);
            if ((outWidth, outHeight) != (frameW, frameH))
                filters.Add($"scale={outWidth}:{outHeight}:flags={ScaleFlags},setsar=1");
            filters.Add("format=yuv420p");
            filters.Add(Conform.ColorTags(sequence));
            return graph.Chain(video, string.Join(",", filters), VideoOut);
        }

        /// <summary>One audio slice: the source's part at the sequence's rate and layout, exactly <see cref="Samples"/> long, through the clip's effects.</summary>
        private string AudioPiece(AudioClip clip, Slice slice)
        {
            var source = Source(clip.SourceId);
            if (Online(source) is not { } path || !source!.HasAudio)
                return Silence(slice);
            var samples = Samples(slice);
            var input = AddInput(path, SourceSeconds(source, clip.In + slice.Offset), (decimal)(slice.Length + 1) * rate.Den / rate.Num, source: source);
            var chain = new List<string> { $"[{input}:a]" + Conform.AudioSlice(sequence, samples) };
            EffectTable.Audio(new AudioEffectContext(clip, slice.Offset, slice.Length, samples, rate, frame => rate.SampleAt(frame, sampleRate), chain));
            return graph.Source(string.Join(",", chain), graph.Label("a"));
        }
    }
}
