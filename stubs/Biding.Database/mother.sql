-- Stand-in for the mother database's schema: the tables behind BidingContext's sets, as EF Core
-- maps the stand-in's entities. Run by scripts/start-postgres.sh and the tests; can run again.
SET client_min_messages = warning;
CREATE TABLE IF NOT EXISTS "AdDisplaysSums" (
    "Id" text NOT NULL PRIMARY KEY,
    "CreationDate" timestamp without time zone NOT NULL,
    "IdSiteFormat" text,
    "BidderCode" text,
    "BidFloor" numeric NOT NULL,
    "BidRequests" integer NOT NULL,
    "PrebidBidRequests" integer NOT NULL,
    "Impressions" integer NOT NULL,
    "PrebidImpressions" integer NOT NULL,
    "TotalCPM" numeric NOT NULL,
    "Currency" text,
    "Width" integer NOT NULL,
    "Height" integer NOT NULL,
    "Mediatype" text,
    "NetRevenue" boolean NOT NULL,
    "StatusMessage" text,
    "Failed" boolean NOT NULL
);

CREATE TABLE IF NOT EXISTS "TagRequests" (
    "Id" text NOT NULL PRIMARY KEY,
    "CreationDate" timestamp without time zone NOT NULL,
    "IdSiteFormat" text,
    "Count" integer NOT NULL
);

CREATE TABLE IF NOT EXISTS "ResponseTimes" (
    "Id" text NOT NULL PRIMARY KEY,
    "CreationDate" timestamp without time zone NOT NULL,
    "IdSite" text,
    "BidderCode" text,
    "Delay" numeric NOT NULL
);

CREATE TABLE IF NOT EXISTS "Currencies" (
    "Id" text NOT NULL PRIMARY KEY,
    "Day" timestamp without time zone NOT NULL,
    "ISOCode" text,
    "Rate" numeric NOT NULL,
    "Base" text
);

CREATE TABLE IF NOT EXISTS "DeliveryFormats" ("Id" text NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS "DeviceCategories" ("Id" text NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS "VideoContexts" ("Id" text NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS "FormatTypes" ("Id" text NOT NULL PRIMARY KEY);

-- "State": 0 active, 1 archived (TagState).
CREATE TABLE IF NOT EXISTS "Tags" (
    "Id" text NOT NULL PRIMARY KEY,
    "State" integer NOT NULL
);

CREATE TABLE IF NOT EXISTS "SiteFormat" (
    "Id" text NOT NULL PRIMARY KEY,
    "TagId" text REFERENCES "Tags" ("Id"),
    "IdSite" text,
    "Name" text,
    "AdUnit" text,
    "Active" boolean NOT NULL,
    "Archived" boolean NOT NULL,
    "Width" integer NOT NULL,
    "Height" integer NOT NULL,
    "IdFormatType" text,
    "IdVideoContext" text,
    "IdDeliveryFormat" text,
    "IdDeviceCategory" text,
    "MinPrice" numeric NOT NULL,
    "PlersId" text,
    "Targetings" text,
    "CreationDate" timestamp without time zone NOT NULL,
    "ModificationDate" timestamp without time zone NOT NULL
);
