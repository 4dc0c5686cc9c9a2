namespace DBMapper
{
    /// <summary>Progress of a long job, as the facades report it; Utils.UI.ProgressForm shows it.</summary>
    public interface IProgress
    {
        void SetText(string text);

        void SetRange(int min, int max);

        void SetProgress(int value);
    }
}
