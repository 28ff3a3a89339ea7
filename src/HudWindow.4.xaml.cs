using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using AirFlyout.Controls;
namespace AirFlyout;

public partial class HudWindow : Window, IComponentConnector
{
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "8.0.34.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			CanvasHostGrid = (Grid)target;
			break;
		case 2:
			OuterGrid = (Grid)target;
			OuterGrid.MouseEnter += Window_MouseEnter;
			OuterGrid.MouseLeave += Window_MouseLeave;
			OuterGrid.MouseWheel += Window_MouseWheel;
			break;
		case 3:
			CardScaleTransform = (ScaleTransform)target;
			break;
		case 4:
			CardSlideTransform = (TranslateTransform)target;
			break;
		case 5:
			ShadowBackdrop = (Border)target;
			break;
		case 6:
			CardShadow = (DropShadowEffect)target;
			break;
		case 7:
			RootCard = (Border)target;
			RootCard.MouseRightButtonUp += RootCard_MouseRightButtonUp;
			break;
		case 8:
			RootCardGrid = (Grid)target;
			RootCardGrid.SizeChanged += RootCardGrid_SizeChanged;
			break;
		case 9:
			AmbientGlowOverlay = (Border)target;
			break;
		case 10:
			AlbumBackdropClip = (Canvas)target;
			break;
		case 11:
			AlbumBackdropImage = (Image)target;
			break;
		case 12:
			SeasonalOverlay = (SeasonalEffectHost)target;
			break;
		case 13:
			WinterSnowClipLayer = (Grid)target;
			break;
		case 14:
			BottomSnowImage = (Image)target;
			break;
		case 15:
			CardContentStack = (StackPanel)target;
			break;
		case 16:
			TopMetaRow = (Grid)target;
			break;
		case 17:
			DevicePillButton = (Button)target;
			DevicePillButton.Click += DevicePillButton_Click;
			break;
		case 18:
			DeviceNameText = (TextBlock)target;
			break;
		case 19:
			BatteryBadgePanel = (StackPanel)target;
			break;
		case 20:
			BatteryOutline = (Border)target;
			break;
		case 21:
			BatteryFillBar = (Border)target;
			break;
		case 22:
			BatteryCap = (Border)target;
			break;
		case 23:
			BatteryPercentText = (TextBlock)target;
			break;
		case 24:
			DeviceChevronIcon = (Path)target;
			break;
		case 25:
			DeviceChevronRotate = (RotateTransform)target;
			break;
		case 26:
			MediaSessionSwitchButton = (Button)target;
			MediaSessionSwitchButton.Click += MediaSessionSwitchButton_Click;
			break;
		case 27:
			MediaSessionBadgeText = (TextBlock)target;
			break;
		case 28:
			MicMuteButton = (Button)target;
			MicMuteButton.Click += MicMuteButton_Click;
			break;
		case 29:
			MicMuteIcon = (Path)target;
			break;
		case 30:
			EqualizerPanel = (StackPanel)target;
			break;
		case 31:
			EqBar1 = (Border)target;
			break;
		case 32:
			EqBar2 = (Border)target;
			break;
		case 33:
			EqBar3 = (Border)target;
			break;
		case 34:
			DeviceSwitcherClip = (Grid)target;
			break;
		case 35:
			DeviceSwitcherNaturalHost = (StackPanel)target;
			break;
		case 36:
			DeviceSwitcherDrawer = (Border)target;
			DeviceSwitcherDrawer.MouseEnter += DeviceSwitcherDrawer_MouseEnter;
			DeviceSwitcherDrawer.MouseLeave += DeviceSwitcherDrawer_MouseLeave;
			break;
		case 37:
			DeviceDrawerSlide = (TranslateTransform)target;
			break;
		case 38:
			DrawerTabStripBg = (Border)target;
			break;
		case 39:
			DrawerTabOutputsBtn = (Button)target;
			DrawerTabOutputsBtn.Click += DrawerTabOutputsBtn_Click;
			break;
		case 40:
			DrawerTabAppsBtn = (Button)target;
			DrawerTabAppsBtn.Click += DrawerTabAppsBtn_Click;
			break;
		case 41:
			DeviceListStack = (StackPanel)target;
			break;
		case 42:
			MediaSection = (StackPanel)target;
			break;
		case 43:
			DeckArrowsPanel = (StackPanel)target;
			break;
		case 44:
			DeckPrevButton = (Button)target;
			DeckPrevButton.Click += DeckPrevButton_Click;
			break;
		case 45:
			DeckPrevIcon = (Path)target;
			break;
		case 46:
			DeckNextButton = (Button)target;
			DeckNextButton.Click += DeckNextButton_Click;
			break;
		case 47:
			DeckNextIcon = (Path)target;
			break;
		case 48:
			AlbumDeckHost = (Grid)target;
			AlbumDeckHost.MouseWheel += AlbumDeckHost_MouseWheel;
			break;
		case 49:
			PeekCard2 = (Border)target;
			PeekCard2.MouseEnter += PeekCard2_MouseEnter;
			PeekCard2.MouseLeave += PeekCard2_MouseLeave;
			PeekCard2.MouseLeftButtonUp += PeekCard2_MouseLeftButtonUp;
			break;
		case 50:
			PeekCard2Slide = (TranslateTransform)target;
			break;
		case 51:
			PeekCard2Clip = (Grid)target;
			break;
		case 52:
			PeekCard2Image = (Image)target;
			break;
		case 53:
			PeekCard1 = (Border)target;
			PeekCard1.MouseEnter += PeekCard1_MouseEnter;
			PeekCard1.MouseLeave += PeekCard1_MouseLeave;
			PeekCard1.MouseLeftButtonUp += PeekCard1_MouseLeftButtonUp;
			break;
		case 54:
			PeekCard1Slide = (TranslateTransform)target;
			break;
		case 55:
			PeekCard1Clip = (Grid)target;
			break;
		case 56:
			PeekCard1Image = (Image)target;
			break;
		case 57:
			AlbumArtScale = (ScaleTransform)target;
			break;
		case 58:
			AlbumArtBorder = (Border)target;
			AlbumArtBorder.MouseEnter += AlbumArtBorder_MouseEnter;
			AlbumArtBorder.MouseLeave += AlbumArtBorder_MouseLeave;
			AlbumArtBorder.MouseLeftButtonUp += AlbumArtBorder_MouseLeftButtonUp;
			break;
		case 59:
			AlbumArtClipHost = (Grid)target;
			AlbumArtClipHost.SizeChanged += AlbumArtClipHost_SizeChanged;
			break;
		case 60:
			DefaultMusicIcon = (Path)target;
			break;
		case 61:
			AlbumArtPrevImage = (Image)target;
			break;
		case 62:
			AlbumArtImage = (Image)target;
			break;
		case 63:
			AlbumSnowCapImage = (Image)target;
			break;
		case 64:
			PlatformBrandBadge = (Border)target;
			break;
		case 65:
			PlatformBrandGlyph = (Path)target;
			break;
		case 66:
			TrackInfoPanel = (StackPanel)target;
			break;
		case 67:
			TrackTextSlide = (TranslateTransform)target;
			break;
		case 68:
			TrackTitleClip = (Canvas)target;
			TrackTitleClip.SizeChanged += TrackTitleClip_SizeChanged;
			break;
		case 69:
			TrackTitleMarqueePanel = (StackPanel)target;
			break;
		case 70:
			TrackTitleMarqueeX = (TranslateTransform)target;
			break;
		case 71:
			TrackTitleText = (TextBlock)target;
			break;
		case 72:
			TrackTitleDupText = (TextBlock)target;
			break;
		case 73:
			TrackArtistText = (TextBlock)target;
			break;
		case 74:
			ShuffleButton = (Button)target;
			ShuffleButton.Click += ShuffleButton_Click;
			break;
		case 75:
			ShuffleIcon = (Path)target;
			break;
		case 76:
			ShuffleActiveDot = (Ellipse)target;
			break;
		case 77:
			PrevButton = (Button)target;
			PrevButton.Click += PrevButton_Click;
			break;
		case 78:
			PrevIcon = (Path)target;
			break;
		case 79:
			PlayPauseButton = (Button)target;
			PlayPauseButton.Click += PlayPauseButton_Click;
			break;
		case 80:
			PlayPauseIcon = (Path)target;
			break;
		case 81:
			NextButton = (Button)target;
			NextButton.Click += NextButton_Click;
			break;
		case 82:
			NextIcon = (Path)target;
			break;
		case 83:
			RepeatButton = (Button)target;
			RepeatButton.Click += RepeatButton_Click;
			break;
		case 84:
			RepeatIcon = (Path)target;
			break;
		case 85:
			RepeatActiveDot = (Ellipse)target;
			break;
		case 86:
			LyricsRow = (Grid)target;
			break;
		case 87:
			LyricsNoteIcon = (Path)target;
			break;
		case 88:
			LyricsLineText = (TextBlock)target;
			break;
		case 89:
			TimelineHitArea = (Grid)target;
			TimelineHitArea.MouseEnter += TimelineHitArea_MouseEnter;
			TimelineHitArea.MouseLeave += TimelineHitArea_MouseLeave;
			TimelineHitArea.MouseLeftButtonDown += TimelineHitArea_MouseLeftButtonDown;
			TimelineHitArea.MouseMove += TimelineHitArea_MouseMove;
			TimelineHitArea.MouseLeftButtonUp += TimelineHitArea_MouseLeftButtonUp;
			TimelineHitArea.LostMouseCapture += TimelineHitArea_LostMouseCapture;
			break;
		case 90:
			MediaDivider = (Border)target;
			MediaDivider.SizeChanged += MediaDivider_SizeChanged;
			break;
		case 91:
			TimelineBarSlide = (TranslateTransform)target;
			break;
		case 92:
			TimelineFill = (Border)target;
			break;
		case 93:
			TimelineTimeRow = (Grid)target;
			break;
		case 94:
			TimelineTimeSlide = (TranslateTransform)target;
			break;
		case 95:
			TimelineCurrentText = (TextBlock)target;
			break;
		case 96:
			TimelineTotalText = (TextBlock)target;
			break;
		case 97:
			AppVolumeTargetRow = (Grid)target;
			break;
		case 98:
			AppVolumeChipDot = (Ellipse)target;
			break;
		case 99:
			AppVolumeChipText = (TextBlock)target;
			break;
		case 100:
			AppVolumeChipButton = (Button)target;
			AppVolumeChipButton.Click += AppVolumeChipButton_Click;
			break;
		case 101:
			AppVolumeReturnText = (TextBlock)target;
			break;
		case 102:
			AppVolumeChipCloseIcon = (Path)target;
			break;
		case 103:
			VolumePercentCol = (ColumnDefinition)target;
			break;
		case 104:
			MuteButton = (Button)target;
			MuteButton.Click += MuteButton_Click;
			break;
		case 105:
			SpeakerPopScale = (ScaleTransform)target;
			break;
		case 106:
			SpeakerShakeX = (TranslateTransform)target;
			break;
		case 107:
			SpeakerBody = (Path)target;
			break;
		case 108:
			Wave1 = (Path)target;
			break;
		case 109:
			Wave2 = (Path)target;
			break;
		case 110:
			Wave3 = (Path)target;
			break;
		case 111:
			MuteSlash = (Path)target;
			break;
		case 112:
			SliderHitArea = (Grid)target;
			SliderHitArea.MouseEnter += SliderHitArea_MouseEnter;
			SliderHitArea.MouseLeave += SliderHitArea_MouseLeave;
			SliderHitArea.MouseLeftButtonDown += SliderHitArea_MouseLeftButtonDown;
			SliderHitArea.MouseMove += SliderHitArea_MouseMove;
			SliderHitArea.MouseLeftButtonUp += SliderHitArea_MouseLeftButtonUp;
			SliderHitArea.LostMouseCapture += SliderHitArea_LostMouseCapture;
			break;
		case 113:
			VolumeTrack = (Border)target;
			VolumeTrack.SizeChanged += VolumeTrack_SizeChanged;
			break;
		case 114:
			VolumeTrackScale = (ScaleTransform)target;
			break;
		case 115:
			VolumeFill = (Border)target;
			break;
		case 116:
			VolumePercentText = (TextBlock)target;
			break;
		case 117:
			VolumePercentScale = (ScaleTransform)target;
			break;
		case 118:
			MiniPillHost = (Grid)target;
			break;
		case 119:
			MiniPillShadow = (Border)target;
			break;
		case 120:
			MiniPillShadowEffect = (DropShadowEffect)target;
			break;
		case 121:
			MiniPillBorder = (Border)target;
			break;
		case 122:
			MiniPillVolumeContent = (StackPanel)target;
			break;
		case 123:
			MiniPillSpeakerIcon = (Path)target;
			break;
		case 124:
			MiniPillTrack = (Border)target;
			break;
		case 125:
			MiniPillFill = (Border)target;
			break;
		case 126:
			MiniPillPercentText = (TextBlock)target;
			break;
		case 127:
			MiniPillStatusContent = (StackPanel)target;
			break;
		case 128:
			MiniPillStatusDot = (Ellipse)target;
			break;
		case 129:
			MiniPillStatusLabel = (TextBlock)target;
			break;
		case 130:
			MiniPillStatusState = (TextBlock)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
