CREATE TABLE Patients (Id INTEGER PRIMARY KEY, Name TEXT);
INSERT INTO Patients (Id, Name) VALUES (1, 'Ann'), (2, 'Bob');
CREATE TABLE SavedQueries (Name TEXT PRIMARY KEY, Body TEXT);
INSERT INTO SavedQueries (Name, Body) VALUES ('GetPatient', 'SELECT Id, Name FROM Patients WHERE Id = @Id');
