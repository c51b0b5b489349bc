public partial class Program
{
    public static void Main(string[] args) => Run(args);
}
