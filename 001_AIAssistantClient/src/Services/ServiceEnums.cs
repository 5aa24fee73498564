namespace AIAssistantClient.Services;

public enum BlueprintPhase { Chatting, Planning, Generating, Done }

public enum CloudPcController { User, Ai }

public enum FilePreviewKind { Unsupported, Text, Markdown, Csv, Html, Image, Pdf, Word, Sheet, Slides, LegacyOffice }

public enum FolderBindingKind { NoFolder, Folder, Unresolved }

public enum PathIntent { Read, Write }

public enum PptPhase { Idle, Chatting, Planning, Reviewing }

public enum ReconcileOutcome { Unknown, Done, Failed }

public enum UpdateExitPlan { CheckFirst, InstallDirect }

public enum UpdateInstallDecision { InstallStaged, InstallStagedUnverified, DownloadLatest, AbortWithdrawn }

public enum UpdateRevalidateKind { Latest, NoUpdate, Failed }

public enum WsConnectionState { Disconnected, Reconnecting, Connected }

public enum SidebarCapability { Office, Design, DesignWeb, SceneHall, Knowledge, Assets, Persona, Docs, Data, Projects, Experts }
