namespace Evvovik.Discovery
{
	class Program
	{
		public static void Main(string[] args)
		{
		}
	}
}
