namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// The user-facing text of a gateway usage limit, shared by the assistant's chat and the NPCs.
    /// </summary>
    public static class ClaraGatewayLimitFormatter
    {
        /// <summary>Whose limit it is (this user or the whole application), then when to try again.</summary>
        public static string Format(ClaraGatewayClient.GatewayLimitError limitError)
        {
            string text = ClaraStrings.Get(limitError != null && limitError.IsClientLimit ? "Clara.Limit.Client" : "Clara.Limit.User");
            int seconds = limitError?.retry_after_seconds ?? 0;
            if (seconds <= 0)
            {
                return text;
            }
            // Rounded up, so "in 1 minute" never comes too early.
            string wait = seconds < 3600
                ? string.Format(ClaraStrings.Get("Clara.Time.Minutes"), (seconds + 59) / 60)
                : string.Format(ClaraStrings.Get("Clara.Time.Hours"), (seconds + 3599) / 3600);
            return text + " " + string.Format(ClaraStrings.Get("Clara.Limit.RetryIn"), wait);
        }
    }
}
