/*
 * Plain holder for one test outcome: success flag, error messages, HTML.
 */
using System.Collections.Generic;

namespace eZdravieServer
{
    public class TestResult
    {
        public bool ok;
        public List<string> errors = new List<string>();
        public string html = "";
    }
}
