-- The order desk's database for MariaDB: tables, the stored procedures the pages call, a price list.
-- Loading it again keeps the data.
CREATE TABLE IF NOT EXISTS Customers
(
    CustomerID INT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL UNIQUE,
    FirstName VARCHAR(100),
    LastName VARCHAR(100),
    Address VARCHAR(200),
    Zip VARCHAR(20),
    PhoneMain VARCHAR(30),
    PhoneCell VARCHAR(30),
    Email VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS OrderItems
(
    OrderID VARCHAR(20) NOT NULL,
    CustomerID INT NOT NULL,
    ItemID VARCHAR(20) NOT NULL,
    QuantityOrdered INT NOT NULL,
    Price DECIMAL(10, 2) NOT NULL,
    FOREIGN KEY (CustomerID) REFERENCES Customers (CustomerID)
);

-- Unit price of a plant from a least quantity on
CREATE TABLE IF NOT EXISTS Prices
(
    PlantCode VARCHAR(20) NOT NULL,
    MinQuantity INT NOT NULL,
    Price DECIMAL(10, 2) NOT NULL,
    PRIMARY KEY (PlantCode, MinQuantity)
);

INSERT IGNORE INTO Prices (PlantCode, MinQuantity, Price) VALUES
    ('ROSE', 1, 4.50), ('ROSE', 10, 3.75), ('ROSE', 50, 3.00),
    ('FERN', 1, 6.00), ('FERN', 12, 5.25),
    ('TULIP', 1, 1.20), ('TULIP', 100, 0.95),
    ('LAVENDER', 1, 3.40);

DELIMITER //

CREATE OR REPLACE PROCEDURE SaveCustomerInfo(Name VARCHAR(100), FirstName VARCHAR(100), LastName VARCHAR(100), Address VARCHAR(200), Zip VARCHAR(20), PhoneMain VARCHAR(30), PhoneCell VARCHAR(30), Email VARCHAR(100))
BEGIN
    INSERT INTO Customers (Name, FirstName, LastName, Address, Zip, PhoneMain, PhoneCell, Email)
        VALUES (Name, FirstName, LastName, Address, Zip, PhoneMain, PhoneCell, Email);
    SELECT LAST_INSERT_ID() AS CustomerID;
END //

CREATE OR REPLACE PROCEDURE UpdateCustomerInfo(Name VARCHAR(100), FirstName VARCHAR(100), LastName VARCHAR(100), Address VARCHAR(200), Zip VARCHAR(20), PhoneMain VARCHAR(30), PhoneCell VARCHAR(30), Email VARCHAR(100))
BEGIN
    UPDATE Customers c SET c.FirstName = FirstName, c.LastName = LastName, c.Address = Address, c.Zip = Zip,
        c.PhoneMain = PhoneMain, c.PhoneCell = PhoneCell, c.Email = Email
        WHERE c.Name = Name;
    SELECT c.CustomerID FROM Customers c WHERE c.Name = Name;
END //

CREATE OR REPLACE PROCEDURE GETPRICE(PlantCode VARCHAR(20), Quantity INT)
    SELECT p.Price AS price FROM Prices p
        WHERE p.PlantCode = PlantCode AND p.MinQuantity <= Quantity
        ORDER BY p.MinQuantity DESC LIMIT 1 //

CREATE OR REPLACE PROCEDURE SaveOrderItem(OrderID VARCHAR(20), CustomerID INT, ItemID VARCHAR(20), QuantityOrdered INT, Price DECIMAL(10, 2))
    INSERT INTO OrderItems (OrderID, CustomerID, ItemID, QuantityOrdered, Price)
        VALUES (OrderID, CustomerID, ItemID, QuantityOrdered, Price) //

CREATE OR REPLACE PROCEDURE DeleteOrderItems(OrderID VARCHAR(20))
    DELETE FROM OrderItems WHERE OrderItems.OrderID = OrderID //

CREATE OR REPLACE PROCEDURE GetAllCustomers()
    SELECT c.Name, c.CustomerID FROM Customers c ORDER BY c.Name //

CREATE OR REPLACE PROCEDURE GetOrderData(CustomerID INT)
    SELECT c.Name, c.FirstName, c.LastName, c.Address, c.Zip, c.PhoneMain, c.PhoneCell, c.Email AS email,
        o.OrderID, o.ItemID, o.QuantityOrdered
        FROM Customers c JOIN OrderItems o ON o.CustomerID = c.CustomerID
        WHERE c.CustomerID = CustomerID //

CREATE OR REPLACE PROCEDURE SalesByPlant()
    SELECT o.ItemID AS PlantCode, CAST(SUM(o.QuantityOrdered) AS SIGNED) AS TotalQuantity, SUM(o.Price) AS TotalSales
        FROM OrderItems o GROUP BY o.ItemID ORDER BY o.ItemID //

CREATE OR REPLACE PROCEDURE SalesByCustomer()
    SELECT c.CustomerID, c.Name, SUM(o.Price) AS TotalSales
        FROM Customers c JOIN OrderItems o ON o.CustomerID = c.CustomerID
        GROUP BY c.CustomerID, c.Name ORDER BY c.CustomerID //

DELIMITER ;
