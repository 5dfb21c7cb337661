// Stand-in for ClassifierLib, the outside classifier library of the sentiment tools (not available): only the
// progress-report state SentimentAnalyzer sets, and a state that reports nothing.
namespace ClassifierLib
{
    /// <summary>
    /// Where a long-running extraction or training reports its progress.
    /// </summary>
    public class UIState
    {
    }

    /// <summary>
    /// A progress state that shows nothing.
    /// </summary>
    public class ZeroUiState : UIState
    {
    }
}
