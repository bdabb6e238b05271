-- Table of the usage log that SDHelpers.AzureDB.WriteLogInformation writes to
CREATE TABLE UsageLog (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    AddIn NVARCHAR(100),
    Version NVARCHAR(50),
    Company NVARCHAR(200),
    LicenseKey NVARCHAR(100),
    Comment NVARCHAR(MAX),
    Office NVARCHAR(100),
    LogDate DATETIME
);
