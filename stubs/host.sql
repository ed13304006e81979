-- A stand-in for the ERP host's tables that LanneDor reads, kept per company, with a few demo rows.
CREATE TABLE ARSetup (CompanyName VARCHAR(128) NOT NULL PRIMARY KEY);
CREATE TABLE ARInvoice (
    CompanyName VARCHAR(128) NOT NULL,
    DocType CHAR(3) NOT NULL,
    RefNbr VARCHAR(15) NOT NULL,
    NoteID CHAR(36) NOT NULL UNIQUE,
    Released BOOL NOT NULL,
    OpenDoc BOOL NOT NULL,
    CuryID VARCHAR(5) NOT NULL,
    CuryDocBal DECIMAL(19, 4) NOT NULL,
    Status CHAR(1) NOT NULL,
    PRIMARY KEY (CompanyName, DocType, RefNbr)
);
INSERT INTO ARSetup VALUES ('CHT Sandbox'), ('Other Company');
-- Status: N open, C closed, B balanced (not released).
INSERT INTO ARInvoice VALUES
    ('CHT Sandbox', 'INV', 'AR000101', '00000000-0000-0000-0000-000000000101', 1, 1, 'CAD', 250.00, 'N'),
    ('CHT Sandbox', 'INV', 'AR000102', '00000000-0000-0000-0000-000000000102', 1, 1, 'CAD', 1.00, 'N'),
    ('CHT Sandbox', 'INV', 'AR000103', '00000000-0000-0000-0000-000000000103', 1, 0, 'CAD', 0.00, 'C'),
    ('CHT Sandbox', 'INV', 'AR000104', '00000000-0000-0000-0000-000000000104', 1, 1, 'USD', 80.00, 'N'),
    ('CHT Sandbox', 'INV', 'AR000105', '00000000-0000-0000-0000-000000000105', 0, 1, 'CAD', 40.00, 'B');
