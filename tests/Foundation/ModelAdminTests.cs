/*
 * Tests the model-administration code against files it builds on disk: reading an MT config INI,
 * finding the newest Model1 build of a language pair, listing the systems and engine config files
 * of a model share, and starting a model server process. Each test gets its own fresh folder under
 * the temp directory, made in the constructor and deleted in Dispose, since xUnit creates a new
 * class instance per test. Touch creates any missing parent folders before writing a file. The
 * ModelFile and Modelserver tests work outside that folder and clean up in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Common.MT;
using Xunit;

namespace Tests.Foundation
{
    public class ModelAdminTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps concurrent or leftover runs from colliding.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "modeladmin-" + Guid.NewGuid().ToString("N"));

        public ModelAdminTests() { Directory.CreateDirectory(m_dir); }

        public void Dispose() { Directory.Delete(m_dir, true); }

        static string Touch(string path, string text = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void MTConfigIniReadsModelsAndTheServersOfEach()
        {
            // Each [Models] line holds eight comma-separated fields; the test expects the fourth
            // (phrases, lm, truecase) to set the type and the last to give the file name. Each
            // line of the virtual section names a server and the models it holds, so lm1 belongs
            // to srv1 and srv2 while tc belongs to none; srv2's trailing comma and the [Other]
            // section must be tolerated.
            string ini = Touch(Path.Combine(m_dir, "mt.ini"),
                "; models\n[Models]\ntm = a,b,c,phrases,e,f,g,tm.bin\nlm1 = a,b,c,lm,e,f,g,big.lm\ntc = a,b,c,truecase,e,f,g,tc.bin\n" +
                "[Virtual_Model_Types_Definition]\nsrv1 = tm, lm1\nsrv2 = lm1,\n[Other]\nx = 1\n");
            MTConfigIni c = new MTConfigIni(ini);
            // Keys come back in file order.
            Assert.Equal(new[] { "tm", "lm1", "tc" }, c.ModelsDefined.Keys);
            Assert.Equal("big.lm", c.ModelsDefined["lm1"].filename);
            Assert.Equal(new[] { Modelserver.model_type.map, Modelserver.model_type.lm, Modelserver.model_type.tcm },
                c.ModelsDefined.Values.Select(m => m.model_type));
            Assert.Equal(new[] { "srv1", "srv2" }, c.ModelsDefined["lm1"].server_name);
            Assert.Empty(c.ModelsDefined["tc"].server_name);

            // A second virtual section naming an undefined model must make the constructor throw a
            // plain Exception.
            File.AppendAllText(ini, "[Virtual_Model_Types_Definition]\nsrv3 = nosuch\n");
            Assert.Throws<Exception>(() => new MTConfigIni(ini));
        }

        [Fact]
        public void Model1FilesFindsTheLatestBuildOfALanguagePair()
        {
            // The layout is root/src_tgt_domain/vCurrent/dated build/final.
            string pair = Path.Combine(m_dir, "eng_deu_general", "vCurrent");
            Touch(Path.Combine(pair, "2014_05_06_07h_08m_09s", "final", "eng.deu.general.fore.ttable"));
            string final = Path.Combine(pair, "2015_01_02_03h_04m_05s", "final");
            Touch(Path.Combine(final, "eng.deu.general.fore.ttable"));
            Touch(Path.Combine(final, "eng.deu.general.src.vocab.gz"));
            Touch(Path.Combine(final, "eng.deu.general.tgt.vocab"));
            // The 2015 build must win over the 2014 one, and this folder, whose name is not a
            // date, must be passed over even though it sorts last by name.
            Directory.CreateDirectory(Path.Combine(pair, "zz_not_a_date"));

            Model1Files m = Model1Files.FindModel1Files(m_dir, "eng", "deu");
            Assert.Equal(Path.Combine(final, "eng.deu.general.fore.ttable"), m.Model1File);
            Assert.Equal(Path.Combine(final, "eng.deu.general.src.vocab.gz"), m.SourceVocabFile);
            Assert.Equal(Path.Combine(final, "eng.deu.general.tgt.vocab"), m.TargetVocabFile);
            // A pair with no folder gives null rather than an exception.
            Assert.Null(Model1Files.FindModel1Files(m_dir, "fra", "deu"));
        }

        [Fact]
        public void ModelFileListsTheSystemsAndIniFilesOfTheShare()
        {
            // The share's UNC name is an ordinary folder name here, under the current directory; names keep their case.
            string version = Path.Combine(ModelFile.pkgSGpath, "V1");
            try
            {
                // Each system lives at version/src_tgt_domain/dated build, with a projectconfig
                // under configs and the engine files under final.
                string eng = Path.Combine(version, "eng_deu_general", "2015_01_02_03h_04m_05s");
                Touch(Path.Combine(eng, "configs", "eng-deu-general.projectconfig"));
                Touch(Path.Combine(eng, "final", "eng.deu.general.decoder.config"), "lm deu.lm\n");
                Touch(Path.Combine(eng, "final", "deu.lm"));
                Touch(Path.Combine(eng, "train.log"), @"from \\build-data.example\Builds\Builds\torvetor\main\official\1234.5\retail\amd64" + "\n");
                string fra = Path.Combine(version, "fra_deu_general", "2016_01_02_03h_04m_05s");
                Touch(Path.Combine(fra, "configs", "fra-deu-general.projectconfig"));
                Touch(Path.Combine(fra, "final", "FRA.DEU.General.noninteractive.cmn"));
                Touch(Path.Combine(fra, "final", "fra.deu.mapping.bin"));
                // eng_deu_legal has a dated folder but no files, and spa_deu_general has none at
                // all; only eng and fra must be listed.
                Directory.CreateDirectory(Path.Combine(version, "eng_deu_legal", "2015_01_02_03h_04m_05s"));
                Directory.CreateDirectory(Path.Combine(version, "spa_deu_general"));   // no dated folder yet: skipped

                // Sorting by Source gives a fixed order to index into.
                List<SystemId> systems = ModelFile.FindAllSystems(true, "V1", ModelFile.pkgSGpath).OrderBy(s => s.Source).ToList();
                Assert.Equal(new[] { "eng", "fra" }, systems.Select(s => s.Source));
                // Branch and Build are taken from the path recorded in eng's train.log; fra has no
                // train.log, so its Build is N/A.
                Assert.Equal("main", systems[0].Branch);
                Assert.Equal("1234.5", systems[0].Build);
                Assert.Equal("N/A", systems[1].Build);

                // Each result pairs an engine type with a file: a decoder.config file gives
                // phrasal, a .cmn file gives treelet, and the file name keeps its case.
                var inis = ModelFile.FindAllIni(systems);
                Assert.Equal(AModel.EngineType.phrasal, inis[0].Item1);
                Assert.Equal("eng.deu.general.decoder.config", inis[0].Item2.Basename);
                Assert.Equal(AModel.EngineType.treelet, inis[1].Item1);
                Assert.Equal("FRA.DEU.General.noninteractive.cmn", inis[1].Item2.Basename);
            }
            finally
            {
                // Deletes the whole share folder, which lies under the current directory rather
                // than under m_dir.
                Directory.Delete(ModelFile.pkgSGpath, true);
            }
        }

        [Fact]
        public void ModelserverServesAModelThroughTheStandInProgram()
        {
            // Modelserver moves to its exe folder while it starts the server: use the current one.
            string exedir = Directory.GetCurrentDirectory();
            string exe = Path.Combine(exedir, "modelserver.exe");
            // Copies the script from TestPaths.StubsDir under the program's name and marks it
            // user-executable; SetUnixFileMode is not supported on Windows, so this test needs a
            // Unix-like system.
            File.Copy(Path.Combine(TestPaths.StubsDir, "modelserver.py"), exe, true);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string model = Touch(Path.Combine(m_dir, "deu.lm"), "model");
            try
            {
                string served;
                using (Modelserver ms = new Modelserver(exedir, true, "t"))
                {
                    // ServeModel returns name@machine:port; the port after the last colon is used
                    // to open a TCP connection, proving the server is listening.
                    served = ms.ServeModel(Modelserver.model_type.lm, model);
                    Assert.StartsWith("deu.lm@" + Environment.MachineName + ":", served);
                    using (TcpClient c = new TcpClient("localhost", int.Parse(served.Substring(served.LastIndexOf(':') + 1))))
                        Assert.True(c.Connected);
                }
                // Disposing the server must leave no t_sync_*.txt files in exedir.
                Assert.Empty(Directory.GetFiles(exedir, "t_sync_*.txt"));
            }
            finally
            {
                // Removes the copied program even when an assertion fails.
                File.Delete(exe);
            }
        }

    }
}
