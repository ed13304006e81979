-- LanneDorARSetup's two columns on the host's ARSetup table (MySQL dialect).
ALTER TABLE ARSetup
    ADD UsrDPEnabled BOOL NOT NULL DEFAULT 0,
    ADD UsrDPConnectionReference CHAR(36) NULL;
