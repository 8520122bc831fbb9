namespace revit_mcp_plugin.BelviLin {
  /// <summary>
  /// Outcome of one OSG room check; exported as upper-case text (PASS, WARNING, ERROR).
  /// </summary>
  public enum OsgStatus { Pass, Warning, Error }
}
