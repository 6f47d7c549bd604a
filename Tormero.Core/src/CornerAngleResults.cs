/*
 * Holds the three radian angles that SurveyMath.CornerAngle computes at a corner.
 */
namespace Tormero.Core
{
    public class CornerAngleResults
    {
        public double? AngleLeft { get; set; }
        public double? AngleRight { get; set; }
        public double? OneEightyMinusRight { get; set; }
    }
}
