-- Database mode: the table and the two procedures that Util calls (MariaDB).
-- DATETIME(6) keeps the time to the microsecond; the key that the browser gets keeps its ticks.
CREATE TABLE IF NOT EXISTS ViewStateSource (
    id INT AUTO_INCREMENT PRIMARY KEY,
    session VARCHAR(80) NOT NULL,
    ip VARCHAR(45) NOT NULL,
    url VARCHAR(400) NOT NULL,
    timestamp DATETIME(6) NOT NULL,
    viewstate LONGTEXT NOT NULL,
    KEY (session, ip, url, timestamp)
);

CREATE OR REPLACE PROCEDURE ViewStateSource_ADD(IN session VARCHAR(80), IN ip VARCHAR(45), IN url VARCHAR(400), IN timestamp DATETIME(6), IN viewstate LONGTEXT)
    INSERT INTO ViewStateSource (session, ip, url, timestamp, viewstate) VALUES (session, ip, url, timestamp, viewstate);

-- The newest match wins, as the last match does in session mode.
CREATE OR REPLACE PROCEDURE ViewStateSource_GET(IN session VARCHAR(80), IN ip VARCHAR(45), IN url VARCHAR(400), IN timestamp DATETIME(6))
    SELECT v.viewstate FROM ViewStateSource v
    WHERE v.session = session AND v.ip = ip AND v.url = url AND v.timestamp = timestamp
    ORDER BY v.id DESC LIMIT 1;
