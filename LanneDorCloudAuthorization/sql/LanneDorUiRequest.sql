-- The LanneDorUiRequest table of the LanneDorUiRequest DAC (MySQL dialect); the payment service reads
-- a row by its RequestID.
CREATE TABLE LanneDorUiRequest (
    ProofKey VARCHAR(37) CHARACTER SET ascii NOT NULL PRIMARY KEY,
    RequestID CHAR(36) NOT NULL UNIQUE,
    ConnectionReference CHAR(36) NOT NULL,
    TenantLogin VARCHAR(128) NOT NULL,
    ActorID CHAR(36) NOT NULL,
    ActorName VARCHAR(128) NULL,
    CreatedAtUtc DATETIME NOT NULL,
    ExpiresAtUtc DATETIME NOT NULL,
    Payload VARCHAR(10000) NOT NULL
);
