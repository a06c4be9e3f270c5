/*
 * Describes one program to look for by a name, a list of candidate file paths, an optional extra
 * condition and two stored callbacks, and grades it with Evaluate.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace App
{
    public class ProgramDetector
    {
        private string _name;
        private string[] _filePaths;
        private Func<bool> _condition;
        private Action _onFound;
        private Action _onMissing;

        public string GetName() { return _name; }
        public void SetName(string value) { _name = value; }

        public string[] GetFilePaths() { return _filePaths; }
        public void SetFilePaths(string[] value) { _filePaths = value; }

        public Func<bool> GetCondition() { return _condition; }
        public void SetCondition(Func<bool> value) { _condition = value; }

        public Action GetOnFound() { return _onFound; }
        public void SetOnFound(Action value) { _onFound = value; }

        public Action GetOnMissing() { return _onMissing; }
        public void SetOnMissing(Action value) { _onMissing = value; }

        /// <summary>
        /// True when at least one listed path exists on disk; a null list or an empty array gives
        /// false.
        /// </summary>
        public bool FilesExist()
        {
            if (this.GetFilePaths() != null) return this.GetFilePaths().Any(File.Exists);
            return false;
        }

        /// <summary>
        /// No existing file gives Level.None. With a file, a set condition that returns true gives
        /// Level.Critical, and a null or false condition gives Level.Low.
        /// </summary>
        public Level Evaluate()
        {
            if (!this.FilesExist()) return Level.None;
            if (this.GetCondition() != null && this.GetCondition().Invoke()) return Level.Critical;
            return Level.Low;
        }
    }
}
