CREATE TABLE dbo.Orders (
    Id INT IDENTITY(1, 1) NOT NULL,
    CustomerId INT NOT NULL CONSTRAINT FK_Orders_Customers REFERENCES dbo.Customers (Id),
    Total NUMERIC(12, 2) NOT NULL CONSTRAINT DF_Orders_Total DEFAULT 0 CONSTRAINT CK_Orders_Total CHECK (Total >= 0),
    Note NVARCHAR(200) NULL,
    CONSTRAINT PK_Orders PRIMARY KEY (Id)
);
GO
CREATE INDEX IX_Orders_Customer ON dbo.Orders (CustomerId);
