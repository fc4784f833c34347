CREATE TABLE IF NOT EXISTS Module (name TEXT, path TEXT, version TEXT, branch TEXT, chunks INTEGER, flagged TEXT, type TEXT, PRIMARY KEY (name, type));
CREATE TABLE IF NOT EXISTS Chunk (bundle TEXT, chunkNumber INTEGER, lastchunk INTEGER, type TEXT, chunk INTEGER, content BLOB, PRIMARY KEY (bundle, type));
CREATE TABLE IF NOT EXISTS License (name TEXT PRIMARY KEY, type TEXT, "desc" TEXT);
CREATE TABLE IF NOT EXISTS Environment (id INTEGER PRIMARY KEY, code INTEGER, value BLOB);
CREATE TABLE IF NOT EXISTS Proxy (id INT DEFAULT 1 PRIMARY KEY CHECK (id = 1), automaticProxy INTEGER, automaticProxyAddress TEXT, manualProxy INTEGER, manualProxyAddress TEXT, manualProxyPort INTEGER, credentialsEnable INTEGER, credentialsEncodeFto TEXT);
