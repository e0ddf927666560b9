/*
 * Orders doubles from largest to smallest, so a list sorted with this comparer starts with its
 * highest value.
 */
using System.Collections.Generic;
using System.Collections;


namespace BririRo
{
    public class SpeedComparer : IComparer<double>
            {
                public int Compare(double X, double Y)
                {

                    if (X > Y)
                    {
                        return -1;
                    }
                    else if (X < Y)
                    {
                        return 1;
                    }
                    else if (X == Y)
                    {
                        return 0;
                    }
                    // Reached only when X or Y is NaN, which fails all three tests above, so NaN
                    // counts as equal to any value.
                    return 0;
                }
            }
}
