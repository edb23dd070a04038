// Stand-in for the PanGu segmenter (served by no registry), handing on to jieba.NET 0.42.2.
// Only the members cyvaRa calls: Segment.Init(configFile), new Segment().DoSegment(text), WordInfo.Word/Rank.
// jieba.NET's dictionaries are looked for in a Resources folder next to the path Init is given
// (e.g. <site>/Bin/Segment.xml -> <site>/Bin/Resources, or <site>/bin/Resources when Bin does not exist),
// else next to this assembly; the build copies them there (see PanGu.csproj).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using JiebaNet.Analyser;
using JiebaNet.Segmenter;

namespace PanGu
{
    public class Segment
    {
        private static readonly object Sync = new object();
        private static string resourceDir;
        private static TfidfExtractor extractor;

        /// <summary>Points jieba.NET at its dictionaries, found from the PanGu config file's folder.</summary>
        public static void Init(string configFile)
        {
            lock (Sync)
            {
                if (resourceDir != null)
                    return;
                List<string> tried = new List<string>();
                foreach (string dir in Candidates(configFile).Distinct())
                {
                    tried.Add(dir);
                    if (File.Exists(Path.Combine(dir, "dict.txt")))
                    {
                        resourceDir = Path.GetFullPath(dir);
                        ConfigManager.ConfigFileBaseDir = resourceDir;
                        return;
                    }
                }
                throw new FileNotFoundException("PanGu stand-in: jieba.NET dictionaries (dict.txt) not found in: "
                    + string.Join(", ", tried.ToArray()));
            }
        }

        private static IEnumerable<string> Candidates(string configFile)
        {
            if (!string.IsNullOrEmpty(configFile))
            {
                string dir = Path.GetDirectoryName(configFile.Replace('\\', Path.DirectorySeparatorChar));
                if (!string.IsNullOrEmpty(dir))
                {
                    yield return Path.Combine(dir, "Resources");
                    string parent = Path.GetDirectoryName(dir);
                    if (parent != null)
                        yield return Path.Combine(Path.Combine(parent, Path.GetFileName(dir).ToLowerInvariant()), "Resources");
                }
            }
            string location = typeof(Segment).Assembly.Location;
            if (!string.IsNullOrEmpty(location))
                yield return Path.Combine(Path.GetDirectoryName(location), "Resources");
        }

        /// <summary>
        /// Splits text into words. Each distinct content word (two or more characters, not a stop word,
        /// not whitespace or punctuation) comes once, ranked by its TF-IDF weight in the text times 10000.
        /// </summary>
        public ICollection<WordInfo> DoSegment(string text)
        {
            List<WordInfo> result = new List<WordInfo>();
            if (string.IsNullOrEmpty(text))
                return result;
            if (resourceDir == null)
                Init(null);
            lock (Sync)
            {
                foreach (WordWeightPair pair in Extract(text))
                {
                    string word = pair.Word.Trim();
                    if (word.Length == 0 || word.All(c => char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c)))
                        continue;
                    int rank = (int)Math.Round(pair.Weight * 10000);
                    result.Add(new WordInfo { Word = word, Rank = Math.Max(rank, 1) });
                }
            }
            return result;
        }

        // Kept out of Init/DoSegment so jieba's type initialisers run only after ConfigFileBaseDir is set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerable<WordWeightPair> Extract(string text)
        {
            if (extractor == null)
                extractor = new TfidfExtractor();
            return extractor.ExtractTagsWithWeight(text, int.MaxValue).ToList();
        }
    }

    public class WordInfo
    {
        public string Word;
        public int Rank;
    }
}
