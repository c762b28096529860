/*
 * Holds the axis limits and title of one diagram, stored exactly as passed to the constructor.
 */
namespace Nautilus
{
	class DiagramProperties
	{
		public float x_min, x_max, y_min, y_max;
		public string title { get; set; }

		public DiagramProperties(float x_min, float x_max, float y_min, float y_max, string title)
		{
			this.x_min = x_min;
			this.x_max = x_max;
			this.y_min = y_min;
			this.y_max = y_max;
			this.title = title;
		}
	}
}
