/*
 * Builds a carousel of help pages from the data returned by App.DataService.GetInitialHelp. Each
 * page has an uppercase title, a scrollable body of text, images and buttons, and a footer with
 * optional left and right buttons and page indicator dots. Pages are generated only on the first
 * appearance. Static buttons do not act directly: they send a NAVIGATION message with this page as
 * sender, and the subscription made in OnAppearing either moves between pages or leaves help for
 * initial sync or login.
 */
using System.Linq;
using LorreDor.Model.Enums;
using LorreDor.Model.Help;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Help : CarouselPage
	{
		/// <summary>
		/// Set by GenerateUI before any page is built, because GenerateFooter reads it to decide
		/// how many indicator dots to draw.
		/// </summary>
		int TotalPages;
		/// <summary>
		/// Keeps GenerateUI to the first appearance, so returning to the page does not append a
		/// second set of pages to Children.
		/// </summary>
		bool FirstLaunch = true;

		/// <summary>
		/// Chooses between tracking a page open, on the first appearance, and a page resume, on
		/// every later one.
		/// </summary>
		bool IsFirstStart = true;
		/// <summary>
		/// Only the first SKIP in this page's lifetime is sent to analytics.
		/// </summary>
		bool IsFirstSkip = true;

		public Help() 
		{			
			InitializeComponent ();

			NavigationPage.SetHasNavigationBar(this, false);			
		}

		protected async override void OnAppearing()
		{
			base.OnAppearing();

			// Track analytics
			if (IsFirstStart)
			{
				await App.Analytics.TrackPageOpen(GetType().Name);

				IsFirstStart = false;
			}
			else
				await App.Analytics.TrackPageResume(GetType().Name);
			
			// Dropping the previous subscription before adding a new one keeps a single handler,
			// so one NEXT press cannot advance the carousel more than once after repeated
			// appearances.
			MessagingCenter.Unsubscribe<Help, HelpButtonStaticAction>(this, TopicEnum.NAVIGATION.ToString());

			MessagingCenter.Subscribe<Help, HelpButtonStaticAction>(this, TopicEnum.NAVIGATION.ToString(), async (sender, item) =>
			{
				if (item == HelpButtonStaticAction.NEXT)
				{
					// With 3 pages on index 2, newPosition is 3, which is not below TotalPages, so
					// the carousel wraps to the first page. If CurrentPage is not found, IndexOf
					// gives -1 and newPosition 0 selects the first page.
					var position = Children.IndexOf(CurrentPage);
					var newPosition = position + 1;

					if (newPosition >= 0 && newPosition < TotalPages)
						CurrentPage = Children[position + 1];
					else
						CurrentPage = Children[0];
				}
				else if (item == HelpButtonStaticAction.BACK)
				{
					// Clamped at 0, so BACK on the first page stays there rather than wrapping.
					CurrentPage = Children[System.Math.Max(Children.IndexOf(CurrentPage) - 1, 0)];
				}
				else if (item == HelpButtonStaticAction.SKIP)
				{
					if (IsFirstSkip)
					{
						await App.Analytics.TrackHelpSkip();

						IsFirstSkip = false;
					}
					
					// SKIP and FINISH lead to the same place: initial sync when the data service
					// says it is required, otherwise login.
					if (App.DataService.IsInitialSyncRequired())
						App.Instance.NavigateToInitialSync(false);
					else
						App.Instance.NavigateToLogin();
				}
				else if (item == HelpButtonStaticAction.DEMO)
				{
					// DEMO always opens initial sync with true, regardless of whether a sync is
					// required.
					App.Instance.NavigateToInitialSync(true);
				}
				else if (item == HelpButtonStaticAction.FINISH)
				{
					if (App.DataService.IsInitialSyncRequired())
						App.Instance.NavigateToInitialSync(false);
					else
						App.Instance.NavigateToLogin();
				}
			});

			if (FirstLaunch)
			{
				FirstLaunch = false;

				GenerateUI();
			}			
		}

		/// <summary>
		/// Does nothing and leaves the NAVIGATION subscription in place while the page is hidden;
		/// OnAppearing replaces it on the next appearance.
		/// </summary>
		protected override void OnDisappearing()
		{
			
		}

		void GenerateUI()
		{
			// If help or its Pages is null, the carousel stays empty and TotalPages stays 0.
			var help = App.DataService.GetInitialHelp();

			if (help == null || help.Pages == null)
				return;

			// Counted before any page is generated, so every footer, including the first, gets the
			// full number of dots.
			TotalPages = help.Pages.Count();

			foreach (var page in help.Pages)
			{
				var contentPage = GeneratePage(page);

				Children.Add(contentPage);
			}
		}

		/// <summary>
		/// Stacks header, content and footer vertically, with the footer pushed to the bottom by
		/// its End layout option.
		/// </summary>
		ContentPage GeneratePage(HelpPage page)
		{
			var contentPage = new ContentPage();

			var panel = new StackLayout() { VerticalOptions = LayoutOptions.FillAndExpand };

			panel.Children.Add(GenerateHeader(page));

			panel.Children.Add(GenerateContent(page));

			panel.Children.Add(GenerateFooter(page));

			contentPage.Content = panel;

			return contentPage;
		}

		StackLayout GenerateHeader(HelpPage page)
		{
			// page.Title must be non-null, since it is uppercased without a check.
			var panel = new StackLayout() { Orientation = StackOrientation.Horizontal };

			// Title
			var labTitle = new Label()
			{
				AutomationId = "xHelpTitle",
				Text = page.Title.ToUpper(),
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontAttributes = FontAttributes.Bold,
				FontSize = 50,
				TextColor = Color.FromHex("#3C8DBC")				
			};

			panel.Children.Add(labTitle);

			return panel;
		}

		StackLayout GenerateFooter(HelpPage page)
		{
			// Three groups share the footer: the left button, the centred indicator dots and the
			// right button. An empty group still takes its place, so the dots stay centred.
			var footer = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.FillAndExpand };

			var leftActions = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.EndAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand };

			var rightActions = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.EndAndExpand, HorizontalOptions= LayoutOptions.EndAndExpand };

			var actionIndicators = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.EndAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand };

			#region Actions

			// Left button
			if (page.ActionLeft != null)
			{
				var btn = CreateButtonFromElement(page.ActionLeft);

				btn.HorizontalOptions = LayoutOptions.Start;

				leftActions.Children.Add(btn);
			}

			// Action Indicators
			for (int counter = 1; counter <= TotalPages; counter++)
			{
				// Indicators are numbered from 1 and compared with page.PageNumber. With
				// TotalPages 4 and PageNumber 2, the second of four dots uses the selected icon.
				var img = new Image()
				{
					Source = ImageSource.FromFile(page.PageNumber == counter ? "iconNavigationSelected" : "iconNavigation"),
					HorizontalOptions = LayoutOptions.Center,
					WidthRequest = 20,
					Margin = new Thickness(0, 0, 0, 5)
				};

				actionIndicators.Children.Add(img);
			}

			// Right button
			if (page.ActionRight != null)
			{
				var btn = CreateButtonFromElement(page.ActionRight);

				btn.HorizontalOptions = LayoutOptions.End;

				rightActions.Children.Add(btn);
			}

			#endregion Actions

			footer.Children.Add(leftActions);

			footer.Children.Add(actionIndicators);

			footer.Children.Add(rightActions);

			return footer;
		}

		StackLayout GenerateContent(HelpPage page)
		{
			// Elements go into placeHolder inside the ScrollView, so a long page scrolls instead
			// of pushing the footer off screen.
			var content = new StackLayout() { VerticalOptions = LayoutOptions.CenterAndExpand };

			var placeHolder = new StackLayout() { VerticalOptions = LayoutOptions.FillAndExpand };

			// Wrapped inside a ScrollView
			var scroll = new ScrollView()
			{
				Content = placeHolder,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			content.Children.Add(scroll);

			// A page with no elements still returns the empty scroll view, keeping the header and
			// footer layout intact.
			if (page.Elements == null || page.Elements.Count() == 0)
				return content;

			foreach (var element in page.Elements)
			{
				if (element is HelpTextElement labelElement)
				{
					var label = new Label()
					{
						Text = labelElement.Value,
						HorizontalTextAlignment = TextAlignment.Center,
						TextColor = Color.FromHex("#3C8DBC"),
						Margin = new Thickness(10, 10, 10, 10)
					};

					// Large maps to 30, Caption to 12, and any other size to 20.
					switch (labelElement.Size)
					{
						case HelpTextSize.Large:
							label.FontSize = 30;
							break;

						case HelpTextSize.Caption:
							label.FontSize = 12;
							break;

						default:
							label.FontSize = 20;
							break;
					}

					placeHolder.Children.Add(label);
				}
				else if (element is HelpImageElement imgElement)
				{
					var image = new Image();

					// ReadFromPath treats Value as a file name; otherwise Value is base64 image
					// data.
					if (imgElement.ReadFromPath)
					{
						image.Source = ImageSource.FromFile(imgElement.Value);
					}
					else
					{
						// Decoded once; the stream factory creates a new MemoryStream over the
						// same bytes each time the image source is read.
						var imageAsBytes = System.Convert.FromBase64String(imgElement.Value);
						image.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imageAsBytes));
					}

					image.WidthRequest = 200;
					image.Margin = new Thickness(50, 10, 50, 10);

					placeHolder.Children.Add(image);
				}
				else if (element is HelpButtonElement btnElement)
				{
					var btn = CreateButtonFromElement(btnElement);

					placeHolder.Children.Add(btn);
				}
			}

			return content;
		}

		/// <summary>
		/// Styles the button and attaches a handler according to its Action. An action type not
		/// handled here gives a plain button showing Value with no click handler.
		/// </summary>
		Button CreateButtonFromElement(HelpButtonElement btnElement)
		{
			var btn = new Button()
			{
				Text = btnElement.Value,
			};

			if (btnElement.Action == HelpButtonActionType.OpenUrl)
			{
				btn.BorderColor = Color.FromHex("#3C8DBC");
				btn.BorderWidth = 2;
				btn.TextColor = Color.FromHex("#3C8DBC");
				btn.BackgroundColor = Color.Transparent;
				btn.HorizontalOptions = LayoutOptions.Center;

				btn.Clicked += async (s, e) =>
				{
					// ActionValue must parse as an absolute URI, and it is opened only if Launcher
					// reports it can be.
					var uri = new System.Uri(btnElement.ActionValue);

					if (await Launcher.CanOpenAsync(uri))
						await Launcher.OpenAsync(uri);
				};
			}
			else if (btnElement.Action == HelpButtonActionType.NavigateToPage)
			{
				btn.Clicked += async (s, e) =>
				{
					// Inserting SyncV2 beneath this page and then popping replaces help with
					// SyncV2 in the navigation stack.
					Navigation.InsertPageBefore(new SyncV2(null, false, true, false), this);
					await Navigation.PopAsync();
				};
			}
			else if (btnElement.Action == HelpButtonActionType.Static)
			{
				btn.BackgroundColor = Color.Transparent;
				btn.Padding = new Thickness(0, 0, 0, 0);
				btn.HeightRequest = 25;
				btn.TextColor = Color.FromHex("#3C8DBC");

				// ActionValue is matched against the enum names. A matched button takes its
				// localized text in place of Value, while an unmatched one keeps Value, gets the
				// static styling and has no handler.
				if (btnElement.ActionValue == HelpButtonStaticAction.BACK.ToString())
				{
					btn.Text = LorreDor.Lang.Resx.Help.HelpResources.btnBack.ToUpper();
					btn.AutomationId = "xBack";

					btn.Clicked += (s, e) =>
					{
						// Sent with this page as sender, so the Help subscription made in
						// OnAppearing receives it.
						MessagingCenter.Send(this, TopicEnum.NAVIGATION.ToString(), HelpButtonStaticAction.BACK);
					};
				}
				else if (btnElement.ActionValue == HelpButtonStaticAction.NEXT.ToString())
				{
					btn.Text = LorreDor.Lang.Resx.Help.HelpResources.btnNext.ToUpper();
					btn.AutomationId = "xNext";

					btn.Clicked += (s, e) =>
					{
						MessagingCenter.Send(this, TopicEnum.NAVIGATION.ToString(), HelpButtonStaticAction.NEXT);
					};
				}
				else if (btnElement.ActionValue == HelpButtonStaticAction.SKIP.ToString())
				{
					btn.Text = LorreDor.Lang.Resx.Help.HelpResources.btnSkip.ToUpper();
					btn.AutomationId = "xSkip";

					btn.Clicked += (s, e) =>
					{
						MessagingCenter.Send(this, TopicEnum.NAVIGATION.ToString(), HelpButtonStaticAction.SKIP);
					};
				}
				else if (btnElement.ActionValue == HelpButtonStaticAction.FINISH.ToString())
				{
					btn.Text = LorreDor.Lang.Resx.Help.HelpResources.btnFinish.ToUpper();
					btn.AutomationId = "xFinish";

					btn.Clicked += (s, e) =>
					{
						MessagingCenter.Send(this, TopicEnum.NAVIGATION.ToString(), HelpButtonStaticAction.FINISH);
					};
				}
				else if (btnElement.ActionValue == HelpButtonStaticAction.DEMO.ToString())
				{
					btn.Text = LorreDor.Lang.Resx.Help.HelpResources.btnDemo.ToUpper();
					btn.AutomationId = "xDemo";

					btn.Clicked += (s, e) =>
					{
						MessagingCenter.Send(this, TopicEnum.NAVIGATION.ToString(), HelpButtonStaticAction.DEMO);
					};
				}
			}

			return btn;
		}
	}
}
