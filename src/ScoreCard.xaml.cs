/*
 * Page that shows the total score text and sizes it from the shared settings, then slides it
 * upward each time it appears.
 */
namespace D_Judge;

public partial class ScoreCard : ContentPage
{
	readonly Scores scores = (Application.Current as App).scores;
	readonly Settings settings = (Application.Current as App).settings;

	public ScoreCard()
	{
		InitializeComponent ();
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		scScore.Text = scores.TotalScoreText;
		// The font size comes from ActualTextScale(500, TextScale) and is capped at 650.
		scScore.FontSize = Math.Min(settings.ActualTextScale(500, settings.TextScale), 650);
		// With a TextScale of 100, the label moves 575 units up over 500 ms.
		double bottomTranslation = 575 * settings.TextScale / 100d;
		await scScore.TranslateTo(0, -bottomTranslation, 500);
	}
}
