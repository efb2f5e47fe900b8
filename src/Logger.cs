namespace AcBlockIndexPipeline
{
    /// <summary>
    /// Writes lines to standard output when Verb is on, and nothing otherwise.
    /// </summary>
    class Logger
    {
        public static Logger Instance { get; } = new Logger();

        public bool Verb { get; set; }

        public void Log(string message)
        {
            if (Verb)
            {
                Console.WriteLine(message);
            }
        }
    }
}
