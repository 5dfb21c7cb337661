/* Stand-in for chunker.dll, the native (Windows, C++) chunker that ChunkerAnalyzer calls: Init(BSTR dataFolder) and
   TagSentenceBSTR(BSTR sentence, out BSTR chunks, int option). A plain rule chunker: Init reads <dataFolder>/chunk.words,
   lines "word<TAB>type", the chunk type a word opens (NP, VP, PP, ...; O: the word stands outside every chunk).
   TagSentenceBSTR takes the tokens separated by spaces and answers them bracketed, e.g. "[NP The dog] [VP chased]
   [NP a cat] .": a listed word opens a chunk of its type, an unlisted word joins the open chunk (a PP holds only its
   preposition) or else opens an NP. */
#include <stdio.h>
#include <strings.h>
#include "bstr.h"

#define MAX_WORDS 4096

static char *words[MAX_WORDS], *types[MAX_WORDS];
static int nwords = -1;
static size_t longest_type = 2;

int Init(BSTR dataFolder)
{
    char *dir = utf16_to_utf8(dataFolder, bstr_len(dataFolder));
    char path[4096], line[512];
    snprintf(path, sizeof path, "%s/chunk.words", dir);
    free(dir);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (nwords > 0)
    {
        free(words[--nwords]);
        free(types[nwords]);
    }
    for (nwords = 0; nwords < MAX_WORDS && fgets(line, sizeof line, f);)
    {
        char *word = strtok(line, "\t\r\n"), *type = strtok(NULL, "\t\r\n");
        if (word && type)
        {
            words[nwords] = strdup(word);
            types[nwords++] = strdup(type);
            if (strlen(type) > longest_type)
                longest_type = strlen(type);
        }
    }
    fclose(f);
    return 1;
}

static const char *type_of(const char *token)
{
    for (int i = 0; i < nwords; i++)
        if (strcasecmp(words[i], token) == 0)
            return types[i];
    return NULL;
}

int TagSentenceBSTR(BSTR inputstr, BSTR *outputstr, int option)
{
    if (nwords < 0)
        return 0;
    char *in = utf16_to_utf8(inputstr, bstr_len(inputstr));
    char *out = malloc((strlen(in) + 1) * (longest_type + 5)), *p = out;
    const char *open = NULL;
    for (char *tok = strtok(in, " "); tok; tok = strtok(NULL, " "))
    {
        const char *type = type_of(tok);
        if (!type && open && strcmp(open, "PP") != 0)
        {
            p += sprintf(p, " %s", tok);
            continue;
        }
        if (open)
            *p++ = ']';
        if (p > out)
            *p++ = ' ';
        open = type ? type : "NP";
        if (strcmp(open, "O") == 0)
        {
            p += sprintf(p, "%s", tok);
            open = NULL;
        }
        else
            p += sprintf(p, "[%s %s", open, tok);
    }
    if (open)
        *p++ = ']';
    *p = 0;
    *outputstr = utf8_to_bstr(out);
    free(in);
    free(out);
    return 1;
}
