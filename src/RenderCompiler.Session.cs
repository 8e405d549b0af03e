namespace EVRARO.Editing;

public sealed partial class RenderCompiler
{
    private sealed partial class Session
    {
        public FfmpegJob Run() => throw new NotImplementedException();

        private string Rate => rate.ToString();

        private string ShiftTicks(long frames) => throw new NotImplementedException();

        private string ConcatVideo(List<string> pieces) => throw new NotImplementedException();

        private Layer? VideoPiece(VideoClip clip, Slice slice, bool bottom) => throw new NotImplementedException();

        private string Finish(string video) => throw new NotImplementedException();

        private string AudioPiece(AudioClip clip, Slice slice) => throw new NotImplementedException();

        private long Samples(Slice slice) => throw new NotImplementedException();
    }
}
