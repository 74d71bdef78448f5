CREATE VIEW dbo.CustomerOrders AS
SELECT c.Name, o.Total FROM dbo.Customers c JOIN dbo.Orders o ON o.CustomerId = c.Id;
