/* Stand-in for the Unicode normalizer of ModelWrap.dll that Common.Text.UnicodeNormalizer calls:
   CreateUnicodeNormalizer(form, lcid), Normalize(normalizer, text, foldDigits), FreeNormalizedString,
   DestroyUnicodeNormalizer. It hands on to ICU's normalizer in the machine's libicuuc (the one .NET on Linux uses),
   loaded at run time under its versioned names. form is Windows' NORM_FORM: 1 = C, 2 = D, 5 = KC, 6 = KD.
   Folding digits turns every decimal digit (Unicode Nd) into its ASCII digit. The result is UTF-8, which
   Marshal.PtrToStringAuto reads on Linux. */
#include <dlfcn.h>
#include <stdio.h>
#include "bstr.h"

typedef const void *(*GetInstance)(int *error);
typedef int32_t (*NormalizeFn)(const void *norm, const uint16_t *src, int32_t length, uint16_t *dest, int32_t capacity, int *error);
typedef int32_t (*DigitValue)(int32_t c);

static NormalizeFn normalize;
static DigitValue digitValue;
static void *icu;
static int version;

static void *icu_symbol(const char *name)
{
    char versioned[128];
    snprintf(versioned, sizeof versioned, "%s_%d", name, version);
    return dlsym(icu, versioned);
}

static int load_icu(void)
{
    char name[64];
    for (int v = 99; !icu && v >= 50; v--)
    {
        snprintf(name, sizeof name, "libicuuc.so.%d", v);
        if ((icu = dlopen(name, RTLD_NOW | RTLD_LOCAL)))
            version = v;
    }
    if (icu && !normalize)
    {
        normalize = (NormalizeFn)icu_symbol("unorm2_normalize");
        digitValue = (DigitValue)icu_symbol("u_charDigitValue");
    }
    return normalize && digitValue;
}

void *CreateUnicodeNormalizer(int form, unsigned lcid)
{
    const char *names[] = { NULL, "unorm2_getNFCInstance", "unorm2_getNFDInstance", NULL, NULL, "unorm2_getNFKCInstance", "unorm2_getNFKDInstance" };
    int error = 0;
    if (form < 1 || form > 6 || !names[form] || !load_icu())
        return NULL;
    GetInstance get = (GetInstance)icu_symbol(names[form]);
    const void *norm = get ? get(&error) : NULL;
    return error > 0 ? NULL : (void *)norm;
}

char *Normalize(void *norm, const uint16_t *text, int foldDigits)
{
    int error = 0;
    int32_t n = 0, cap;
    uint16_t *out;
    if (!norm)
        return NULL;
    while (text[n])
        n++;
    cap = normalize(norm, text, n, NULL, 0, &error);
    out = malloc(2 * (size_t)cap + 2);
    error = 0;
    cap = normalize(norm, text, n, out, cap + 1, &error);
    if (error > 0)
    {
        free(out);
        return NULL;
    }
    char *result = malloc(4 * (size_t)cap + 1), *p = result;
    for (uint32_t i = 0; i < (uint32_t)cap;)
    {
        uint32_t c = utf16_next(out, cap, &i);
        int32_t digit = foldDigits ? digitValue(c) : -1;
        p = utf8_put(p, digit >= 0 ? (uint32_t)('0' + digit) : c);
    }
    *p = 0;
    free(out);
    return result;
}

void FreeNormalizedString(char *s)
{
    free(s);
}

void DestroyUnicodeNormalizer(void *norm)
{
    /* ICU's normalizer instances are shared and never freed */
}
