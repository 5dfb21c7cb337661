/* Stand-in for NgramLMAPI.dll, the native n-gram language model library that Common.LanguageModeling.BinaryLM calls:
   NewLM(order), OpenLM(lm, file, vocab), GetProb(lm, ids, n), GetOrder(lm), DeleteLM(lm). The model file is a plain
   ARPA file (\data\, "ngram k=count" lines, \k-grams: sections of "log10p w1 .. wk [log10backoff]" lines, \end\).
   BinaryLM passes no vocabulary file and maps a word it doesn't know to id 0: id 0 is the unknown word (the file's
   <unk> 1-gram where it has one, else the floor 1e-99 times the back-offs), and the other words' ids are their
   places in the \1-grams: section from 1. So the vocabulary file BinaryLM reads (Vocab.Read: one word a line, the
   line number its id) holds <unk> first, then the other 1-grams in the ARPA file's order. GetProb answers the back-off
   probability (not its log) of the last id given the ids before it. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int n;
    int *ids;
    double logp, backoff;
} NGram;

typedef struct
{
    int order;
    char **words;           /* id -> word */
    int nwords;
    int *wordTable;         /* hash of words -> id + 1, 0 empty */
    NGram *grams;
    int ngrams;
    int *gramTable;         /* hash of id sequences -> index + 1, 0 empty */
    int size;               /* size of both tables, a power of two */
} LM;

static unsigned hash_ids(const int *ids, int n)
{
    unsigned h = 2166136261u;
    for (int i = 0; i < n; i++)
        h = (h ^ (unsigned)ids[i]) * 16777619u;
    return h;
}

static unsigned hash_word(const char *w)
{
    unsigned h = 2166136261u;
    for (; *w; w++)
        h = (h ^ (unsigned char)*w) * 16777619u;
    return h;
}

static int find_word(LM *lm, const char *w)
{
    for (unsigned k = hash_word(w) & (lm->size - 1); lm->wordTable[k]; k = (k + 1) & (lm->size - 1))
        if (strcmp(lm->words[lm->wordTable[k] - 1], w) == 0)
            return lm->wordTable[k] - 1;
    return -1;
}

static int add_word(LM *lm, const char *w)
{
    unsigned h = hash_word(w) & (lm->size - 1);
    while (lm->wordTable[h])
        h = (h + 1) & (lm->size - 1);
    lm->words[lm->nwords] = strdup(w);
    lm->wordTable[h] = ++lm->nwords;
    return lm->nwords - 1;
}

static NGram *find_gram(LM *lm, const int *ids, int n)
{
    for (unsigned k = hash_ids(ids, n) & (lm->size - 1); lm->gramTable[k]; k = (k + 1) & (lm->size - 1))
    {
        NGram *g = &lm->grams[lm->gramTable[k] - 1];
        if (g->n == n && memcmp(g->ids, ids, n * sizeof(int)) == 0)
            return g;
    }
    return NULL;
}

void *NewLM(int order)
{
    LM *lm = calloc(1, sizeof(LM));
    lm->order = order;
    return lm;
}

void OpenLM(void *p, const char *lmName, const char *vocabName)
{
    LM *lm = p;
    FILE *f = fopen(lmName, "r");
    char line[8192];
    int total = 0, n = 0, k, count;
    if (!f)
        return;
    while (fgets(line, sizeof line, f) && strncmp(line, "\\1-grams:", 9) != 0)
        if (sscanf(line, "ngram %d=%d", &k, &count) == 2)
            total += count;
    lm->size = 2;
    while (lm->size < 2 * total + 2)
        lm->size *= 2;
    lm->words = calloc(total + 1, sizeof(char *));
    lm->grams = calloc(total + 1, sizeof(NGram));
    lm->wordTable = calloc(lm->size, sizeof(int));
    lm->gramTable = calloc(lm->size, sizeof(int));
    add_word(lm, "<unk>");
    n = 1;
    while (fgets(line, sizeof line, f) && strncmp(line, "\\end\\", 5) != 0)
    {
        char *field[64];
        int nf = 0;
        if (sscanf(line, "\\%d-grams:", &k) == 1)
            n = k;
        for (char *t = strtok(line, " \t\r\n"); t && nf < 64; t = strtok(NULL, " \t\r\n"))
            field[nf++] = t;
        if (nf < n + 1 || line[0] == '\\' || lm->ngrams >= total)
            continue;
        NGram *g = &lm->grams[lm->ngrams];
        g->n = n;
        g->ids = malloc(n * sizeof(int));
        g->logp = atof(field[0]);
        g->backoff = nf > n + 1 ? atof(field[n + 1]) : 0;
        for (int i = 0; i < n; i++)
        {
            int id = find_word(lm, field[i + 1]);
            if (id < 0 && n == 1)
                id = add_word(lm, field[1]);
            g->ids[i] = id;
        }
        unsigned h = hash_ids(g->ids, n) & (lm->size - 1);
        while (lm->gramTable[h])
            h = (h + 1) & (lm->size - 1);
        lm->gramTable[h] = ++lm->ngrams;
    }
    fclose(f);
}

/* log10 p(ids[n-1] | ids[0..n-1)) with back-off */
static double logprob(LM *lm, const int *ids, int n)
{
    NGram *g = find_gram(lm, ids, n), *context;
    if (g)
        return g->logp;
    if (n == 1)
        return -99;
    context = find_gram(lm, ids, n - 1);
    return (context ? context->backoff : 0) + logprob(lm, ids + 1, n - 1);
}

double GetProb(void *p, const int *ids, int n)
{
    LM *lm = p;
    if (lm->size == 0)
        return 0;
    if (n > lm->order)
    {
        ids += n - lm->order;
        n = lm->order;
    }
    return pow(10, logprob(lm, ids, n));
}

int GetOrder(void *p)
{
    return ((LM *)p)->order;
}

double DeleteLM(void *p)
{
    LM *lm = p;
    for (int i = 0; i < lm->nwords; i++)
        free(lm->words[i]);
    for (int i = 0; i < lm->ngrams; i++)
        free(lm->grams[i].ids);
    free(lm->words);
    free(lm->grams);
    free(lm->wordTable);
    free(lm->gramTable);
    free(lm);
    return 0;
}
