/*
 * Declares numeric contracts. A function returns a value for an input array and takes a gradient
 * array, and a seedable generator yields unsigned random numbers. A quantizer holds a codebook
 * array, builds, reads and writes it, and maps a value to an int through ComputeVQ.
 */
using System.Collections.Generic;

namespace Common.Numeric
{
    public interface IDifferentiableFunction
    {
        double ValueAt(double[] input, double[] gradient);
    }

    public interface IRandom
    {
        void InitializeGenerator(int iSeed);
        uint NextRandom();
    }

    public interface IVQ
    {
        double[] CODEBOOK { get; }
        int ComputeVQ(double data);
        double VQData(List<double> data, List<int> cw);
        double BuildBestCodebook(int VQsize);
        double BuildCodebook(int VQsize, string bestAlgorithm);
        double BuildCodebook(int vqSizeRequested);
        int ReShuffles { get; set; }
        bool WriteCodebook(string filename, bool fVerbose);
        int ReadCodebook(string filename);
    }
}
