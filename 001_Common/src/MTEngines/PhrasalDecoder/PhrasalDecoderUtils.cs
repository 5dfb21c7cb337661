/*
 * Enumerations for the phrasal decoder: a rule type and on/off rule status, both serialized to XML
 * under short names, and a numbered part-of-speech tag set.
 */
using System.Xml.Serialization;

namespace Common.MT.PhrasalDecoder
{
    public enum RuleType { [XmlEnum("NB")] NumberMapping }
    /// <summary>
    /// XmlSerializer writes ON and OFF instead of the member names; Off is 0, so a default
    /// RuleStatus is Off.
    /// </summary>
    public enum RuleStatus { [XmlEnum("ON")] On = 1, [XmlEnum("OFF")] Off = 0}
    /// <summary>
    /// No member is 0, so default(POSTYPE) names no tag; punctuation starts at 101 and broader
    /// classes at 201.
    /// </summary>
    public enum POSTYPE 
    { 
        CC=1,
        CD=2,
        DT=3,
        EX=4,
        FW=5,
        IN=6,
        JJ=7,
        JJR=8,
        JJS=9,
        LS=10,
        MD=11,
        NN=12,
        NNP=13,
        NNPS=14,
        NNS=15,
        PDT=16,
        POS=17,
        PRP=18,
        RB=19,
        RBR=20,
        RBS=21,
        RP=22,
        SYM=23,
        TO=24,
        UH=25,
        VB=26,
        VBD=27,
        VBG=28,
        VBN=29,
        VBP=30,
        VBZ=31,
        WDT=32,
        WP=33,
        WRB=34,

        PRP1=35,
        WP1=36,

        DOLLAR=101, 
        OQUOTE=102, 
        CQUOTE=103, 
        OPAREN=104, 
        CPAREN=105, 
        COMMA=106, 
        DASH=107, 
        PERIOD=108,
        COLON=109,
        POUND=110,
        PUNCT=201,
        PERSPRON=202,
        PRONDET=203,
        OOV=204,
        UNSET=205
    }
}
