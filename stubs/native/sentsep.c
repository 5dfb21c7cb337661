/* Stand-in for the Windows sentence separators sentsepenu.dll and sentsepesn.dll (both built from this file) that
   Common.Text.SentenceSeparator calls: FindSentences(refind, ref SentenceInputBuffer, max, ref SentenceReturnBuffer,
   out found, out hitEndOfParagraph). From cchStart, a sentence runs to the first '.', '?' or '!' (with any closing
   quotes or brackets after it) that a space or the end of the text follows, takes the spaces after it, and else to
   the end of the text. A piece of only spaces is processed but not counted as a sentence. */
#include <stdint.h>

typedef struct
{
    int cchBuff;
    int cchStart;
    const uint16_t *rgchBuff;
} SentenceInputBuffer;

typedef struct
{
    int iStart;
    int cchSent;
    int cchProc;
    int cNonSpaceChars;
    int cWords;
    int cWordChars;
    int cSemicolonFlesch;
    int fIsSentence;
    int ctcActualLengthSpacesBetweenSentences;
} SentenceReturnBuffer;

static int is_space(uint16_t c)
{
    return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == 0xA0 || c == 0x3000;
}

static int is_closing(uint16_t c)
{
    return c == '"' || c == '\'' || c == ')' || c == ']' || c == 0x201D || c == 0x2019;
}

int FindSentences(int fRefind, SentenceInputBuffer *sib, int max, SentenceReturnBuffer *srb, int *found, int *hitEof)
{
    const uint16_t *s = sib->rgchBuff;
    int n = sib->cchBuff, i = sib->cchStart, end = n, nonSpace = 0;
    for (; i < n; i++)
    {
        if (!is_space(s[i]))
            nonSpace++;
        if (s[i] == '.' || s[i] == '?' || s[i] == '!')
        {
            int j = i + 1;
            while (j < n && is_closing(s[j]))
                j++;
            if (j == n || is_space(s[j]))
            {
                while (j < n && is_space(s[j]))
                    j++;
                end = j;
                break;
            }
        }
    }
    srb->iStart = sib->cchStart < n ? sib->cchStart : n;
    srb->cchSent = srb->cchProc = end - srb->iStart;
    srb->fIsSentence = nonSpace > 0;
    *found = nonSpace > 0;
    *hitEof = end == n;
    return 0;
}
