INSERT INTO dbo.Customers (Name, Email) VALUES (N'First customer', 'first@example.com');
