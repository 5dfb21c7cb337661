/*
 * Converts between tab-separated CoNLL dependency lines and tuples of a sentence, a head array and
 * a label array. Blank lines separate sentences. On reading, both arrays get a placeholder at
 * index 0, so that index i lines up with token i and index 0 stands for the artificial root. On
 * writing, the same layout is expected and index 0 is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Common.Collections;

namespace Common.DependencyParsing
{
    public static class ConllSerializer
    {
        /// <summary>
        /// All sentences are pulled from one shared enumerator, so each call to
        /// SentenceFromConllLines resumes where the previous one stopped. A null sentence means the
        /// input is exhausted.
        /// </summary>
        public static IEnumerable<Tuple<Sentence,int[],string[]>> SentencesFromConllStream(IEnumerable<string> e)
        {
            IEnumerator<string> en = e.GetEnumerator();
            while (true)
            {
                Tuple<Sentence, int[], string[]> t = SentenceFromConllLines(en);
                if (t.Item1 == null)
                {
                    yield break;
                }
                yield return t;
            }
        }

        /// <summary>
        /// Blank lines before the first token are skipped; the first blank line after a token ends
        /// the sentence. If input ends with no tokens, all three items are null.
        /// </summary>
        public static Tuple<Sentence, int[], string[]> SentenceFromConllLines(IEnumerator<string> e)
        {
            Sentence ls = null;
            List<int> parents = null;
            List<string> labels = null;
            while (e.MoveNext())
            {
                string t = e.Current;
                if (string.IsNullOrEmpty(t))
                {
                    if (ls == null)
                    {
                        continue;
                    }
                    break;
                }

                if (ls == null)
                {
                    ls = new Sentence();
                    parents = new List<int>();
                    // Placeholders for the root at index 0: head -1 and label "x". Index i then
                    // holds token i's head and label.
                    parents.Add(-1);
                    labels = new List<string>();
                    labels.Add("x");
                }

                Tuple<Sentence.Token,int,string> token = TokenFromConllLine(t);
                ls.Add(token.Item1);
                parents.Add(token.Item2);
                labels.Add(token.Item3);
            }
            return Tuple.Create(ls, parents != null ? parents.ToArray() : null, labels != null ? labels.ToArray() : null);
        }

        
        public static Tuple<Sentence.Token,int,string> TokenFromConllLine(string line)
        {
            // Needs at least eight tab-separated columns, because DepRel is column 7. The ID and
            // Head columns must be integers or int.Parse throws.
            string[] fields = line.Split(new char[] { '\t' });
            Sentence.Token token = new Sentence.Token();
            token.Index = int.Parse(fields[(int)Fields.ID]);
            token.Word = fields[(int)Fields.Form];
            token.Lemma = fields[(int)Fields.Lemma];
            token.PartOfSpeech = fields[(int)Fields.PosTag];
            int parent = int.Parse(fields[(int)Fields.Head]);
            string label = fields[(int)Fields.DepRel];
            return Tuple.Create(token, parent, label);
        }

        /// <summary>
        /// parents and labels must use the root-at-0 layout produced by SentenceFromConllLines.
        /// Element i belongs to sentence token i-1.
        /// </summary>
        public static IEnumerable<string> ConllLinesFromSentence(Sentence s, int[] parents, string[] labels = null)
        {
            // skip artificial having to index from 1
            for (int i = 1; i < parents.Length; i++)
            {
                yield return ConllLineFromToken(s[i - 1], parents[i], labels != null ? labels[i] : null);
            }
            // flush
            yield return "";
        }

        /// <summary>
        /// Only ID, form, fine POS tag, head and, if given, the relation are filled. Every other
        /// column, lemma included, is written as "_", and a null label leaves DepRel as "_".
        /// </summary>
        public static string ConllLineFromToken(Sentence.Token token, int parent, string label = null)
        {
            string[] fields = new string[(int)Fields.COUNT];
            for (int i = 0; i < (int)Fields.COUNT; i++) { fields[i] = "_"; }
            fields[(int)Fields.ID] = token.Index.ToString();
            fields[(int)Fields.Form] = token.Word;
            fields[(int)Fields.PosTag] = token.PartOfSpeech;
            fields[(int)Fields.Head] = parent.ToString();
            if (label != null)
            {
                fields[(int)Fields.DepRel] = label;
            }
            return string.Join("\t", fields);
        }

        /// <summary>
        /// Column positions of the ten-column CoNLL format; COUNT is the column total, not a
        /// column.
        /// </summary>
        public enum Fields
        {
            ID = 0,
            Form = 1,
            Lemma = 2,
            CoarsePosTag = 3,
            PosTag = 4,
            Feats = 5,
            Head = 6,
            DepRel = 7,
            PHead = 8,
            PDepRel = 9,
            COUNT = 10
        }
    }
}
