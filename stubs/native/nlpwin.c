/* Stand-in for NLPWIN, Microsoft's natural-language system (the Windows DLLs nlpenu.dll, nlpdeu.dll, nlpesn.dll,
   nlpfra.dll, nlpjpn.dll, all built from this one file) that NlpwinAmrAnalyzer loads through LoadLibrary:
   NLPInit, NLPCommand3(BSTR command, verbose, interactive, graphical, ref BSTR results, ref BSTR errors), NLPTerminate.
   Commands (amr.cmn holds the first two):
     skip <word>...                  words the graph leaves out (determiners, prepositions, auxiliaries)
     verb <frame> <form>...          verb forms and the frame that stands for them, e.g. "verb chase-01 chase chased"
     analyze <sentence>              one "@@T <n>\t<token>" line a token (punctuation split off the words), then one
                                     "@@A" line with a small AMR-shaped graph of the words, less the skipped ones and
                                     punctuation: the first verb's frame with the head (last word) of the words before
                                     it as :ARG0 and of the words after it as :ARG1, the other words :mod of their
                                     head; with no verb, the head of all the words.
   Any other command fails with an error. */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <strings.h>
#include "bstr.h"

#define MAX_ENTRIES 4096

static char *skips[MAX_ENTRIES], *forms[MAX_ENTRIES], *frames[MAX_ENTRIES];
static int nskips, nforms;
static int used[27];

static const char *PUNCT = ".,;:!?\"'()[]{}";

void NLPTerminate(void)
{
    for (int i = 0; i < nskips; i++)
        free(skips[i]);
    for (int i = 0; i < nforms; i++)
    {
        free(forms[i]);
        free(frames[i]);
    }
    nskips = nforms = 0;
}

int NLPInit(void *ui, int processIniFiles, void *dictPath)
{
    NLPTerminate();
    return 1;
}

static const char *frame_of(const char *word)
{
    for (int i = 0; i < nforms; i++)
        if (strcasecmp(forms[i], word) == 0)
            return frames[i];
    return NULL;
}

static int is_skip(const char *word)
{
    for (int i = 0; i < nskips; i++)
        if (strcasecmp(skips[i], word) == 0)
            return 1;
    return !word[strspn(word, PUNCT)];
}

/* writes "(v / concept" with a fresh variable named after the concept's first letter */
static void node(FILE *out, const char *concept)
{
    int k = isalpha((unsigned char)concept[0]) ? tolower((unsigned char)concept[0]) - 'a' : 26;
    fprintf(out, "(%c", k < 26 ? 'a' + k : 'x');
    if (++used[k] > 1)
        fprintf(out, "%d", used[k]);
    fprintf(out, " / %s", concept);
}

/* the words w[0..n): the last is the head, the others its :mod */
static void group(FILE *out, char **w, int n)
{
    node(out, w[n - 1]);
    for (int i = 0; i < n - 1; i++)
    {
        fprintf(out, " :mod ");
        node(out, w[i]);
        fprintf(out, ")");
    }
    fprintf(out, ")");
}

/* copies w[0..n) to b as the next token */
static char *token(char *b, const char *w, size_t n, char **toks, int *ntoks)
{
    toks[(*ntoks)++] = b;
    memcpy(b, w, n);
    b[n] = 0;
    return b + n + 1;
}

static void analyze(char *text, FILE *out)
{
    size_t len = strlen(text);
    char **toks = malloc((len + 1) * sizeof(char *)), **words = malloc((len + 1) * sizeof(char *));
    char *buf = malloc(2 * len + 1), *b = buf;
    int ntoks = 0, nwords = 0, verb = -1;
    for (char *w = strtok(text, " \t\r\n"); w; w = strtok(NULL, " \t\r\n"))
    {
        size_t n = strlen(w), lead = strspn(w, PUNCT), trail = 0;
        while (trail < n - lead && strchr(PUNCT, w[n - 1 - trail]))
            trail++;
        for (size_t i = 0; i < lead; i++)
            b = token(b, w + i, 1, toks, &ntoks);
        if (n - trail > lead)
            b = token(b, w + lead, n - trail - lead, toks, &ntoks);
        for (size_t i = n - trail; i < n; i++)
            b = token(b, w + i, 1, toks, &ntoks);
    }
    for (int i = 0; i < ntoks; i++)
    {
        fprintf(out, "@@T %d\t%s\n", i + 1, toks[i]);
        if (is_skip(toks[i]))
            continue;
        if (verb < 0 && frame_of(toks[i]))
            verb = nwords;
        words[nwords] = strdup(toks[i]);
        for (char *c = words[nwords]; *c; c++)
            *c = tolower((unsigned char)*c);
        nwords++;
    }
    memset(used, 0, sizeof used);
    if (nwords > 0)
    {
        fprintf(out, "@@A ");
        if (verb < 0)
            group(out, words, nwords);
        else
        {
            node(out, frame_of(words[verb]));
            if (verb > 0)
            {
                fprintf(out, " :ARG0 ");
                group(out, words, verb);
            }
            if (verb < nwords - 1)
            {
                fprintf(out, " :ARG1 ");
                group(out, words + verb + 1, nwords - verb - 1);
            }
            fprintf(out, ")");
        }
        fprintf(out, "\n");
    }
    for (int i = 0; i < nwords; i++)
        free(words[i]);
    free(words);
    free(toks);
    free(buf);
}

int NLPCommand3(BSTR command, int verbose, int interactive, int graphical, BSTR *results, BSTR *errors)
{
    char *cmd = utf16_to_utf8(command, bstr_len(command)), *res = NULL, *err = NULL;
    size_t nres, nerr;
    FILE *out = open_memstream(&res, &nres), *errout = open_memstream(&err, &nerr);
    char *word = cmd + strspn(cmd, " \t"), *rest = word + strcspn(word, " \t\r\n");
    int ok = 1;
    if (*rest)
        *rest++ = 0;
    if (strcmp(word, "analyze") == 0)
        analyze(rest, out);
    else if (strcmp(word, "skip") == 0)
    {
        for (char *w = strtok(rest, " \t\r\n"); w && nskips < MAX_ENTRIES; w = strtok(NULL, " \t\r\n"))
            skips[nskips++] = strdup(w);
    }
    else if (strcmp(word, "verb") == 0)
    {
        char *frame = strtok(rest, " \t\r\n");
        for (char *w = strtok(NULL, " \t\r\n"); frame && w && nforms < MAX_ENTRIES; w = strtok(NULL, " \t\r\n"))
        {
            forms[nforms] = strdup(w);
            frames[nforms++] = strdup(frame);
        }
    }
    else
    {
        fprintf(errout, "unknown command: %s", word);
        ok = 0;
    }
    fclose(out);
    fclose(errout);
    bstr_free(*results);
    bstr_free(*errors);
    *results = utf8_to_bstr(res);
    *errors = utf8_to_bstr(err);
    free(res);
    free(err);
    free(cmd);
    return ok;
}
