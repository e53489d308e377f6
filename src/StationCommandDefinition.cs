namespace WaterRocketGroundStation
{
    /// <summary>
    /// One configurable command button: Id "get", "set", ... for the built-in buttons and
    /// "custom:..." for the operator's own; Payload is the text sent to the board. Public
    /// settable properties and the default constructor let JavaScriptSerializer store it.
    /// </summary>
    public class StationCommandDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Payload { get; set; }
        public bool Enabled { get; set; }
    }
}
