namespace Esigner.Services.Loader
{
    public static class LoaderService
    {
        public static event Action<int>? ProgressUpdated;
        public static event Action? Completed;

        public static async Task StartTaskAsync(Func<IProgress<int>, Task> task)
        {
            // Progress<T> is made here on the calling (UI) thread, so reports reach the handlers there.
            var progress = new Progress<int>(value => ProgressUpdated?.Invoke(value));
            await task(progress);
            Completed?.Invoke();
        }
    }
}
