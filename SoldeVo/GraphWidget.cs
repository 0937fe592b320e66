/*
 * Functional widget with a value range, a lockout timer, a direction, fill settings and an
 * animation speed; direction is an int, and GraphDirection declares Right 0 through Down 3.
 */
namespace SoldeVo
{
    public class GraphWidget: FunctionalWidget
    {
        public enum GraphDirection
        {
            Right, Up, Left, Down
        };

        public int tapToggle { get; set; }
        public int lockOutTimerId { get; set; }
        public int minValue { get; set; }
        public int maxValue { get; set; }
        public int direction { get; set; }
        public int staticFill { get; set; }
        public int staticEmpty { get; set; }
        public int animationSpeed { get; set; }
    }
}
