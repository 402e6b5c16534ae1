/*
 * Holds one panel number, name and division together, filled in through the constructor's three
 * arguments.
 */
namespace D_Judge
{
    public class Info
    {
        public int Panel;
        public string Name;
        public string Division;

        public Info(int iPanel, string iName, string iDivision) 
        {
            Panel = iPanel;
            Name = iName;
            Division = iDivision;
        }
    }
}
