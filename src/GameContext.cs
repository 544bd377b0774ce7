// Context available on every log line
public record GameContext(int Floor, int Act, string Timestamp);
