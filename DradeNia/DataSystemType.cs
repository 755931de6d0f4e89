namespace DradeNia
{
    /// <summary>
    /// The device that DradeNia sends the patient to.
    /// </summary>
    public enum DataSystemType
    {
        HeineCube,
        Microderm,
    }
}
