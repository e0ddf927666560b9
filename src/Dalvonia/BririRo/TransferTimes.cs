/*
 * Pairs an amount transferred with the seconds it took, set once by the constructor.
 */
namespace BririRo
{
    public class TransferTimes
    {
        public double dAmountTransered;
        public double dTranferSeconds;

        public TransferTimes(double dAmount, double dSeconds)
        {
            dAmountTransered = dAmount;
            dTranferSeconds = dSeconds;
        }
    }
}
