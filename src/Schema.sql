-- The program's own tables and the LSCVSRecord view, in the systemSettings database.

CREATE TABLE LSCVSEvent
(
    ID INTEGER PRIMARY KEY,
    OpenXDAID INT NULL,
    Meter VARCHAR(200) NULL,
    EventStart DATETIME NOT NULL,
    Magnitude FLOAT NOT NULL,
    Duration FLOAT NOT NULL
);

CREATE TABLE LSCVSSummary
(
    ID INTEGER PRIMARY KEY,
    CustomerID INT NOT NULL,
    PreEvent DATETIME NOT NULL,
    PostEvent DATETIME NOT NULL,
    SelfCaused BIT NOT NULL DEFAULT 0,
    Reviewed BIT NOT NULL DEFAULT 0,
    ErroneouslyTriggered BIT NOT NULL DEFAULT 0,
    SARFI80 BIT NOT NULL DEFAULT 0,
    InstantenousImpact BIT NOT NULL DEFAULT 0,
    Impact BIT NOT NULL DEFAULT 0,
    ParentEventID INT NOT NULL DEFAULT -1,
    ParentEventITOA BIT NOT NULL DEFAULT 0
);

CREATE TABLE LSCVSSummaryEvent
(
    ID INTEGER PRIMARY KEY,
    LSCVSSummaryID INT NOT NULL REFERENCES LSCVSSummary(ID),
    LSCVSEventID INT NOT NULL REFERENCES LSCVSEvent(ID),
    Severity INT NOT NULL,
    IsMostSevere BIT NOT NULL
);

CREATE TABLE ManualSystemEvent
(
    ID INTEGER PRIMARY KEY,
    StartDate DATETIME NOT NULL,
    Description VARCHAR(200) NULL,
    Owner VARCHAR(200) NULL,
    Voltage FLOAT NOT NULL,
    Cause VARCHAR(200) NULL,
    Note TEXT NULL
);

-- The cause and note given to an outage event; ID is the outage database's APP_ID.
CREATE TABLE LSCVSCauseITOA
(
    ID INT NOT NULL PRIMARY KEY,
    Cause VARCHAR(200) NULL
);

CREATE TABLE NoteITOA
(
    ID INT NOT NULL PRIMARY KEY,
    Note TEXT NULL
);

-- One row per summary with its most severe event and its customer's name.
CREATE VIEW LSCVSRecord AS
SELECT
    LSCVSSummary.ID AS ID,
    LSCVSEvent.OpenXDAID AS OpenXDAID,
    LSCVSSummary.CustomerID AS CustomerID,
    Customer.Name AS Customer,
    LSCVSEvent.Meter AS Meter,
    LSCVSEvent.EventStart AS EventStart,
    strftime('%Y-%m-%d', LSCVSEvent.EventStart) AS StartDate,
    strftime('%H:%M:%S', LSCVSEvent.EventStart) AS StartTime,
    LSCVSEvent.Magnitude AS Magnitude,
    LSCVSEvent.Duration AS Duration,
    LSCVSSummary.PreEvent AS PreEvent,
    LSCVSSummary.PostEvent AS PostEvent,
    LSCVSSummary.SelfCaused AS SelfCaused,
    LSCVSSummary.Reviewed AS Reviewed,
    LSCVSSummary.ErroneouslyTriggered AS ErroneouslyTriggered,
    LSCVSSummary.SARFI80 AS SARFI80,
    LSCVSSummary.InstantenousImpact AS InstantenousImpact,
    LSCVSSummary.Impact AS Impact,
    LSCVSSummary.ParentEventID AS ParentEventID,
    LSCVSSummary.ParentEventITOA AS ParentEventITOA
FROM
    LSCVSSummary JOIN
    LSCVSSummaryEvent ON LSCVSSummaryEvent.LSCVSSummaryID = LSCVSSummary.ID AND LSCVSSummaryEvent.IsMostSevere = 1 JOIN
    LSCVSEvent ON LSCVSEvent.ID = LSCVSSummaryEvent.LSCVSEventID LEFT JOIN
    Customer ON Customer.ID = LSCVSSummary.CustomerID;
