namespace DallaTor.UI
{
    // Pure helper for whether ASK-mode selecting an option should advance to
    // the next question immediately (true) or leave things to Next / Enter
    // (false).
    //   - multi-select       → stays put; user confirms with Next or Enter
    //   - no review page     → stays put
    //   - single + 1 question → re-picking is a free edit — stays put
    //   - single + N>1        → advance to the next question so just picking
    //                           cascades through all N
    internal static class AskPickRule
    {
        public static bool AdvancesOnPick(int questionCount, bool multiSelect, bool hasReviewPage)
        {
            if (multiSelect) return false;
            if (!hasReviewPage) return false;
            // Zero or negative counts give false like a single question, so picking only advances
            // when there are at least two questions.
            return questionCount > 1;
        }
    }
}
