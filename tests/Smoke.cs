using Xunit;
public class Smoke { [Fact] public void Runs() { new System.Windows.Forms.Label().Text = "x"; } }
