-- Database mode: the table and the two procedures that Util calls (MariaDB).
-- DATETIME keeps whole seconds, as the key that the browser gets does.
CREATE TABLE IF NOT EXISTS ViewStateSource (
    id INT AUTO_INCREMENT PRIMARY KEY,
    ip VARCHAR(45) NOT NULL,
    url VARCHAR(400) NOT NULL,
    timestamp DATETIME NOT NULL,
    viewstate LONGTEXT NOT NULL,
    KEY (ip, url, timestamp)
);

CREATE OR REPLACE PROCEDURE ViewStateSource_ADD(IN ip VARCHAR(45), IN url VARCHAR(400), IN timestamp DATETIME, IN viewstate LONGTEXT)
    INSERT INTO ViewStateSource (ip, url, timestamp, viewstate) VALUES (ip, url, timestamp, viewstate);

-- The newest match wins, as the last match does in session mode.
CREATE OR REPLACE PROCEDURE ViewStateSource_GET(IN ip VARCHAR(45), IN url VARCHAR(400), IN timestamp DATETIME)
    SELECT v.viewstate FROM ViewStateSource v
    WHERE v.ip = ip AND v.url = url AND v.timestamp = timestamp
    ORDER BY v.id DESC LIMIT 1;
