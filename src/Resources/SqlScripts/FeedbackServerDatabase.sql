-- The feedback database of the Pulse feedback server, version 5.
CREATE TABLE Admin (Version int, CreationTimestamp datetime, EnableServerPassword bit, EmailText ntext, EmailSubject nvarchar(255), EmailOptions nvarchar(255))
GO
CREATE TABLE ProjectSetup ([ID] int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(255))
GO
CREATE TABLE ProjectUsers ([ID] int IDENTITY(1,1) PRIMARY KEY, ProjectSetupID int, EmailAddress nvarchar(255), NotifySearchNoResultsEnabled bit, NotifyTopicRatedEnabled bit,
	NotifyCommentSubmittedEnabled bit, NotifyCommentStatusChangedEnabled bit, NotifyCshCallEnabled bit, NotifyManifest bit)
GO
CREATE TABLE ProjectEmailSetup ([ID] int IDENTITY(1,1) PRIMARY KEY, ProjectSetupID int, EmailText ntext, EmailSubject nvarchar(255), EmailOptions nvarchar(255))
GO
CREATE TABLE ManifestSetup ([ID] int IDENTITY(1,1) PRIMARY KEY, ProjectSetupID int, Enabled bit)
GO
CREATE TABLE ManifestTasks ([ID] int IDENTITY(1,1) PRIMARY KEY, ManifestSetupID int, Name nvarchar(255))
GO
CREATE TABLE Synonym ([ID] int IDENTITY(1,1) PRIMARY KEY, Term nvarchar(255), Synonyms nvarchar(255))
GO
CREATE TABLE SearchStem ([ID] int IDENTITY(1,1) PRIMARY KEY, Stem nvarchar(255))
GO
CREATE TABLE SearchTerm ([ID] int IDENTITY(1,1) PRIMARY KEY, SearchStemID int, Term nvarchar(255))
GO
CREATE TABLE SearchQuery ([ID] int IDENTITY(1,1) PRIMARY KEY, Query nvarchar(255))
GO
CREATE TABLE SearchParsedQuery ([ID] int IDENTITY(1,1) PRIMARY KEY, SearchQueryID int, SearchTermID int)
GO
CREATE TABLE Search ([ID] int IDENTITY(1,1) PRIMARY KEY, ProjectSetupID int, SearchQueryID int, [Timestamp] datetime, ResultCount int)
GO
CREATE TABLE Topic ([ID] int IDENTITY(1,1) PRIMARY KEY, ProjectSetupID int, Title nvarchar(255), Url nvarchar(255))
GO
CREATE TABLE Rating ([ID] int IDENTITY(1,1) PRIMARY KEY, TopicID int, Rating int, [Timestamp] datetime, UserGuid uniqueidentifier, Reviewed bit)
GO
CREATE TABLE BrowserStats (TopicID int, [Timestamp] datetime, BrowserName nvarchar(255), BrowserVersion nvarchar(50))
GO
CREATE TABLE OperatingSystemStats (TopicID int, [Timestamp] datetime, OperatingSystem nvarchar(255))
GO
CREATE TABLE UserProfile ([ID] int IDENTITY(1,1) PRIMARY KEY, UserGuid uniqueidentifier, EmailAddress nvarchar(255), PostalCode nvarchar(50),
	CommentReplyNotification bit, CommentSameTopicNotification bit, CommentSameHelpSystemNotification bit, Fields ntext)
GO
CREATE TABLE TopicView ([ID] int IDENTITY(1,1) PRIMARY KEY, TopicID int, [Timestamp] datetime, IPAddress nvarchar(50), Referrer nvarchar(255), CSHID nvarchar(255), EventType int)
GO
CREATE TABLE Comment ([ID] int IDENTITY(1,1) PRIMARY KEY, TopicID int, UserGuid uniqueidentifier, [Timestamp] datetime, CommentText ntext)
GO
CREATE TABLE ExcludedIP ([ID] int IDENTITY(1,1) PRIMARY KEY, IPAddress nvarchar(50))
GO
