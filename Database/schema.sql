CREATE TABLE laglob(ID int NOT NULL PRIMARY KEY, description nvarchar(255) NULL, bvalue bit NULL)
GO

CREATE TABLE AppSettings(Name nvarchar(100) NOT NULL PRIMARY KEY, Value nvarchar(1000) NULL, ServerInfo nvarchar(255) NULL)
GO
CREATE TABLE InstalledVersion(Version nvarchar(50) NULL)
GO
CREATE PROCEDURE sp_SetAppSetting @Name nvarchar(100), @Value nvarchar(1000), @ServerInfo nvarchar(255) AS
IF EXISTS (SELECT * FROM AppSettings WHERE Name = @Name) UPDATE AppSettings SET Value = @Value, ServerInfo = @ServerInfo WHERE Name = @Name ELSE INSERT INTO AppSettings(Name, Value, ServerInfo) VALUES(@Name, @Value, @ServerInfo)
GO
CREATE PROCEDURE sp_SetInstalledVersion @Version nvarchar(50) AS
BEGIN
    DELETE FROM InstalledVersion;
    INSERT INTO InstalledVersion(Version) VALUES(@Version);
END
GO
CREATE TABLE PosComputers(PosNumber int NOT NULL PRIMARY KEY, ComputerName nvarchar(50) NOT NULL)
GO
CREATE TABLE Tickets(PosNumber int NOT NULL, ShiftNo int NOT NULL, TicketNo int NOT NULL, MfNo int NOT NULL)
GO
CREATE TABLE Stock(artno nvarchar(50) NOT NULL PRIMARY KEY, Quantity bigint NOT NULL, UnitRatio bigint NOT NULL)
GO
CREATE PROCEDURE sp_GetPosComputers AS
SELECT PosNumber, ComputerName FROM PosComputers ORDER BY PosNumber
GO
CREATE PROCEDURE sp_GetLastTicketsData @PosNumber int AS
SELECT ShiftNo, TicketNo, MfNo FROM Tickets WHERE PosNumber = @PosNumber ORDER BY ShiftNo DESC, TicketNo DESC
GO
CREATE PROCEDURE sp_GetItemCount @artno nvarchar(50), @recount int, @nErr bigint OUTPUT, @result bigint OUTPUT AS
IF EXISTS (SELECT * FROM Stock WHERE artno = @artno) SELECT @nErr = 0, @result = Quantity * (CASE WHEN @recount = 1 THEN UnitRatio ELSE 1 END) FROM Stock WHERE artno = @artno ELSE SELECT @nErr = 1, @result = 0
GO

CREATE TABLE EndOfDay(ClosedAt datetime NOT NULL, Parms nvarchar(400) NULL)
GO
CREATE PROCEDURE sp_StartEndOfDay @closedAt datetime, @parms nvarchar(400) AS
INSERT INTO EndOfDay(ClosedAt, Parms) VALUES(@closedAt, @parms)
GO
CREATE PROCEDURE sp_EndOfDayReport AS
SELECT ClosedAt, Parms FROM EndOfDay ORDER BY ClosedAt
GO
CREATE PROCEDURE sp_GetEndOfDay_1 @parms nvarchar(400) AS
SELECT ClosedAt, Parms FROM EndOfDay WHERE Parms = @parms ORDER BY ClosedAt
GO

-- Security (Server.Security): users, their rights and the procedures SessionManager calls
CREATE TABLE Users(ID int NOT NULL PRIMARY KEY, Password nvarchar(100) NULL, Domain nvarchar(100) NULL, DomainUserName nvarchar(100) NULL)
GO
CREATE TABLE UserRights(UserID int NOT NULL, RightName nvarchar(100) NOT NULL, State int NOT NULL, Flags int NOT NULL, Locked bit NOT NULL, PRIMARY KEY (UserID, RightName))
GO
CREATE PROCEDURE sp_CheckPassword @UserID int, @Password nvarchar(100) AS
SELECT COUNT(*) FROM Users WHERE ID = @UserID AND Password = @Password
GO
CREATE PROCEDURE sp_GetDomainUserId @Domain nvarchar(100), @UserName nvarchar(100) AS
SELECT ID FROM Users WHERE Domain = @Domain AND DomainUserName = @UserName ORDER BY ID
GO
CREATE PROCEDURE sp_GetUserRight @UserID int, @RightName nvarchar(100) AS
SELECT State, Flags, Locked FROM UserRights WHERE UserID = @UserID AND RightName = @RightName
GO

CREATE TABLE Folders(ID int NOT NULL PRIMARY KEY, ParentID int NULL, Name nvarchar(100) NOT NULL, Language nvarchar(10) NOT NULL, RightName nvarchar(50) NULL, ServerLocation int NULL, Configuration nvarchar(50) NULL)
GO
CREATE PROCEDURE sp_GetFolders @Language nvarchar(10), @UserId int, @ServerLocation int AS
SELECT f.ID, f.ParentID, f.Name, f.Configuration FROM Folders f
WHERE f.Language = @Language
AND (@ServerLocation IS NULL OR f.ServerLocation IS NULL OR f.ServerLocation = @ServerLocation)
AND (@UserId IS NULL OR f.RightName IS NULL OR EXISTS (SELECT * FROM UserRights r WHERE r.UserID = @UserId AND r.RightName = f.RightName AND r.State = 1))
ORDER BY f.ID
GO
