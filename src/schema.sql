-- Every table of the six DbContexts as Entity Framework maps them, with the FULLTEXT indexes
-- that the MATCH ... AGAINST queries need. Safe to run again.

CREATE TABLE IF NOT EXISTS `ContentTypes` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `Name` varchar(255) NOT NULL,
    `Description` longtext NULL,
    `Enabled` tinyint(1) NOT NULL,
    `Slug` varchar(255) NULL,
    CONSTRAINT `PK_ContentTypes` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Categories` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `ContentTypeId` bigint NOT NULL,
    `Titles` longtext NOT NULL,
    `Static` tinyint(1) NOT NULL,
    `Enabled` tinyint(1) NOT NULL,
    `Filter` longtext NULL,
    `Slug` varchar(255) NULL,
    CONSTRAINT `PK_Categories` PRIMARY KEY (`Id`),
    KEY `IX_Categories_ContentTypeId` (`ContentTypeId`),
    CONSTRAINT `FK_Categories_ContentTypes_ContentTypeId` FOREIGN KEY (`ContentTypeId`) REFERENCES `ContentTypes` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Contents` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `ContentTypeId` bigint NOT NULL,
    `Description` varchar(255) NULL,
    `Enabled` tinyint(1) NOT NULL,
    `Tags` varchar(1024) NULL,
    `Seo` varchar(2048) NULL,
    `Slug` varchar(255) NULL,
    CONSTRAINT `PK_Contents` PRIMARY KEY (`Id`),
    KEY `IX_Contents_ContentTypeId` (`ContentTypeId`),
    FULLTEXT KEY `FT_Contents_Description_Tags` (`Description`, `Tags`),
    CONSTRAINT `FK_Contents_ContentTypes_ContentTypeId` FOREIGN KEY (`ContentTypeId`) REFERENCES `ContentTypes` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Schemas` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `ContentTypeId` bigint NOT NULL,
    `Name` varchar(255) NOT NULL,
    `Element` varchar(255) NOT NULL,
    `ElementArgs` longtext NOT NULL,
    `Enabled` tinyint(1) NOT NULL,
    `Priority` int NOT NULL,
    `Slug` varchar(255) NULL,
    CONSTRAINT `PK_Schemas` PRIMARY KEY (`Id`),
    KEY `IX_Schemas_ContentTypeId` (`ContentTypeId`),
    CONSTRAINT `FK_Schemas_ContentTypes_ContentTypeId` FOREIGN KEY (`ContentTypeId`) REFERENCES `ContentTypes` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ContentInCategories` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `ContentId` bigint NOT NULL,
    `CategoryId` bigint NOT NULL,
    `Priority` bigint NOT NULL,
    CONSTRAINT `PK_ContentInCategories` PRIMARY KEY (`Id`),
    KEY `IX_ContentInCategories_CategoryId` (`CategoryId`),
    KEY `IX_ContentInCategories_ContentId` (`ContentId`),
    CONSTRAINT `FK_ContentInCategories_Categories_CategoryId` FOREIGN KEY (`CategoryId`) REFERENCES `Categories` (`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_ContentInCategories_Contents_ContentId` FOREIGN KEY (`ContentId`) REFERENCES `Contents` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Elements` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `SchemaId` bigint NOT NULL,
    `ContentId` bigint NOT NULL,
    `Lang` varchar(2) NOT NULL,
    `Value` longtext NULL,
    CONSTRAINT `PK_Elements` PRIMARY KEY (`Id`),
    KEY `IX_Elements_ContentId` (`ContentId`),
    KEY `IX_Elements_SchemaId` (`SchemaId`),
    FULLTEXT KEY `FT_Elements_Value` (`Value`),
    CONSTRAINT `FK_Elements_Contents_ContentId` FOREIGN KEY (`ContentId`) REFERENCES `Contents` (`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_Elements_Schemas_SchemaId` FOREIGN KEY (`SchemaId`) REFERENCES `Schemas` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Images` (
    `Id` char(36) COLLATE ascii_general_ci NOT NULL,
    `Description` varchar(1024) NULL,
    `FileName` longtext NULL,
    `Width` int NOT NULL,
    `Slug` varchar(255) NULL,
    CONSTRAINT `PK_Images` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `KeyValues` (
    `Key` varchar(255) NOT NULL,
    `Value` longtext NOT NULL,
    CONSTRAINT `PK_KeyValues` PRIMARY KEY (`Key`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Cultures` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Name` varchar(8) NULL,
    CONSTRAINT `PK_Cultures` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Resources` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Key` varchar(1024) NULL,
    `Value` longtext NULL,
    `CultureId` int NOT NULL,
    CONSTRAINT `PK_Resources` PRIMARY KEY (`Id`),
    KEY `IX_Resources_CultureId` (`CultureId`),
    CONSTRAINT `FK_Resources_Cultures_CultureId` FOREIGN KEY (`CultureId`) REFERENCES `Cultures` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `MailStores` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Mailbox` longtext NOT NULL,
    `Message` longtext NOT NULL,
    `CreateDate` datetime(6) NOT NULL,
    `DateToSend` datetime(6) NULL,
    `SentDate` datetime(6) NULL,
    `StatusDescription` longtext NULL,
    CONSTRAINT `PK_MailStores` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `RawContents` (
    `Id` char(36) COLLATE ascii_general_ci NOT NULL,
    `Lang` varchar(2) NULL,
    `Description` longtext NULL,
    `Slug` varchar(255) NULL,
    CONSTRAINT `PK_RawContents` PRIMARY KEY (`Id`),
    FULLTEXT KEY `FT_RawContents_Description` (`Description`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `PageContents` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `RawContentId` char(36) COLLATE ascii_general_ci NOT NULL,
    `Url` varchar(1024) NULL,
    `Html` longtext NULL,
    `Place` int NOT NULL,
    CONSTRAINT `PK_PageContents` PRIMARY KEY (`Id`),
    KEY `IX_PageContents_RawContentId` (`RawContentId`),
    FULLTEXT KEY `FT_PageContents_Html` (`Html`),
    CONSTRAINT `FK_PageContents_RawContents_RawContentId` FOREIGN KEY (`RawContentId`) REFERENCES `RawContents` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;
