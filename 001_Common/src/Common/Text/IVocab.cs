/*
 * Declares a vocabulary that maps strings to int ids and back, with an unknown-word id, factoids
 * and a lock. It also declares a mapper between the ids of a source vocabulary and a target
 * vocabulary.
 */
namespace Common.Text
{
    public interface IVocab
    {
        int Unk { get; set; }
        bool IsFactoid(int WID);
        void AddFactoids();
        void Clear();
        int this[string s] { get; }
        string this[int i] { get; }
        bool IsInVocab(string s);
        int Lookup(string s);
        int Encode(string s);
        int VocabSize { get; }
        void Lock();
        void Unlock();
        bool Locked { get; }
    }

    public interface IVocabMapper
    {
        bool EncodeDuringMapping { get; set; }
        void Flush();
        int this[int i] { get; }
        int TargetToSource(int i);
        IVocab TargetVocab { get; }
        IVocab SourceVocab { get; }
    }
}
