CREATE TABLE Users (
    Username NVARCHAR(100) NOT NULL PRIMARY KEY,
    SSN NVARCHAR(50),
    FirstName NVARCHAR(100),
    LastName NVARCHAR(100),
    Email NVARCHAR(255),
    NVTGC NVARCHAR(50),
    Cleared NVARCHAR(10),
    ExpirationDate DATETIME,
    AuthType NVARCHAR(50)
);

CREATE TABLE Customization (
    CustKey NVARCHAR(100) NOT NULL PRIMARY KEY,
    Value NVARCHAR(4000)
);

INSERT INTO Customization (CustKey, Value) VALUES ('RemoteAuthSupport', 'True');
