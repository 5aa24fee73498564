namespace AIAssistantClient.Models;

public enum AssetNavTargetKind { Design, Canvas, CloudDoc, Report }

public enum AssetPreviewRoute { Stream, OpenInBrowser, DynamicLink, CloudDoc, TeamCanvas, Report, Refuse }

public enum BubbleType { Info, Success, Warning, Error }

public enum CliKeyRisk { Safe, Caution, Billed, Danger }

public enum ContentBlockType { Text, Thinking, Tool, FileChange }

public enum ConversationKind { Default, Normal, Excel, Web }

public enum DesignTaskStatus { Pending, Queued, Running, Processing, Completed, Failed }

public enum DesignTemplatesStatus { Idle, Loading, Loaded, Failed }

public enum MessageRole { User, Assistant }

public enum PanelNavigationVerdict { Allow, OpenIsolated, Cancel }

public enum PanelOrigin { Other, OwnApp, OwnReport }

/// <summary>
/// The numbers do not match PanelOrigin: OwnApp is 1 there and 2 here. Convert between the two by
/// name, not by cast.
/// </summary>
public enum PanelOriginTier { ThirdParty, Local, OwnApp, OwnReport }

public enum PersonaDraftFrameAction { RefreshOnly, NotifyAndRefresh, Duplicate }

public enum PersonaLocalFolderAction { Status, Pick, SyncNow, Unbind }

public enum PersonaOpenAckKind { Accepted, Busy, TimedOut }

public enum PersonaOpenOutcome { Navigate, LandedByAck, LandedByReadback }

public enum PreviewDownloadOutcome { Ok, TooBig, Failed }

public enum SidebarMode { Hidden, Icons, Expanded }

public enum ThinkingStepStatus { Pending, Running, Completed, Failed }

public enum ThinkingStepType { Thinking, ToolCall }

public enum ThirdPanelMode { Chat, Thinking, Web, Excel }

/// <summary>
/// The members carry explicit values, so a cast gives 5, 10, 15 or 30, not 0 to 3.
/// </summary>
public enum VideoDuration { Short = 5, Medium = 10, Long = 15, Extended = 30 }

public enum VideoModel { Seedance20, Seedance20Fast, Seedance25 }

public enum VideoRatio { Landscape, Portrait, Square }

public enum VideoResolution { SD, HD, FHD }

public enum ViewNodeType { Folder, Grid, Image, Video }

public enum IngestSource { UrlScheme }

/// <summary>
/// Unknown is the zero value, so a status that was never set reads as Unknown.
/// </summary>
public enum ServiceStatus { Unknown, Ready, Error }
