/*
 * Defines a span marker in seconds, sec_x1 to sec_x2, with a label and WPF color, plus two
 * containers.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace BrimeZo
{
    public class Marker
    {

        public double sec_x1, sec_x2;

        public string label;
        public Color color;
    }



    public class MarkerList : List<Marker>
    {

    }


    public class MarkerCollection
    {
        public Marker[] markers;
    }


}
