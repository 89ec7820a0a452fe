/*
 * Holds a pair of start and end integers; the parameterless constructor leaves both at zero.
 */
namespace XmlExtensions
{
    public class Position
    {
        public int Start { get; set; }
        public int End { get; set; }

        public Position()
        {
        }

        public Position(int start, int end)
        {
            Start = start;
            End = end;
        }
    }
}
